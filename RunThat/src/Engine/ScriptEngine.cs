using RunThat.Engine.Compiling;
using RunThat.Engine.Runtime;

namespace RunThat.Engine;

/// <summary>
/// What the command line and the MCP tools drive: a script parsed, turned into a project, restored,
/// built and run. Its own messages go to the writer it is given; the script's output is the script's.
/// </summary>
public sealed partial class ScriptEngine(TextWriter log)
{
    /// <summary>Where the engine's own messages go.</summary>
    public TextWriter Log { get; } = log;

    /// <summary>The runthat home the projects, saved connections and caches live in.</summary>
    public Workspace Workspace { get; init; } = Workspace.Default();

    /// <summary>Where an efcore connection's model comes from when the script's snapshot has none.</summary>
    public ISchemaModelSource? ModelSource { get; init; }

    /// <summary>The connections saved in the workspace.</summary>
    public ConnectionStore Connections => new(Workspace);

    /// <summary>
    /// Runs the script and returns its own exit code. A run that isn't frozen writes or updates the
    /// lock beside the script; a frozen one uses exactly the lock. With <paramref name="output"/>
    /// the script's output is captured there under <paramref name="limits"/>; without, the script
    /// owns the console.
    /// </summary>
    public int Run(string script, IReadOnlyList<string> args, bool frozen, TextWriter? output = null, RunLimits? limits = null)
    {
        var built = Build(script, frozen);
        return ScriptProcess.Run(built, args, output, limits);
    }

    /// <summary>Restores the script's packages to write its lock file beside it.</summary>
    public int Lock(string script)
    {
        var prepared = ScriptBuild.Prepare(this, script, frozen: false);
        ScriptBuild.Restore(this, prepared, frozen: false);
        var locked = ScriptBuild.LockedPackages(File.ReadAllText(prepared.Project.LockFilePath));
        Log.WriteLine($"Locked {Path.GetFileName(prepared.Script.Path)}: {(locked.Count == 0 ? "no packages" : string.Join(", ", locked.Select(p => p.Id + " " + p.Version)))} " +
            $"in {Path.GetFileName(prepared.Project.LockFilePath)}.");
        return 0;
    }

    /// <summary>The text with the connection strings the script's <c>#:connection</c> names resolve to replaced by <see cref="Redactor.Mask"/>.</summary>
    public string MaskConnections(string scriptPath, string text)
    {
        var store = Connections;
        foreach (var name in ScriptParser.ParseFile(scriptPath).Connections)
        {
            string? value = Environment.GetEnvironmentVariable(ScriptSupport.Connections.EnvironmentVariableFor(name));
            if (string.IsNullOrEmpty(value))
            {
                try { value = store.Get(name); }
                catch (RunThatException) { value = null; }
            }

            if (!string.IsNullOrEmpty(value))
            {
                text = text.Replace(value, Redactor.Mask, StringComparison.Ordinal);
            }
        }

        return text;
    }

    /// <summary>The script restored and built, ready to run; an exported copy builds against the lock and snapshot inside it.</summary>
    internal BuiltScript Build(string script, bool frozen)
    {
        var (lockFile, snapshot) = EmbeddedFiles(script);
        var prepared = ScriptBuild.Prepare(this, script, frozen, lockFile, snapshot);
        ScriptBuild.Restore(this, prepared, frozen);
        ScriptBuild.Compile(prepared);
        return new BuiltScript(prepared, Connections.EnvironmentFor(prepared.Script.Connections, Path.GetFileName(prepared.Script.Path)));
    }
}
