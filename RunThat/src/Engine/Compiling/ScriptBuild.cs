using System.Text.Json;
using System.Text.RegularExpressions;

namespace RunThat.Engine.Compiling;

/// <summary>A script parsed and its project generated, before restore.</summary>
internal sealed record PreparedScript(ParsedScript Script, GeneratedProject Project, string? ConfigFile);

/// <summary>A script built, with the environment its connections need.</summary>
internal sealed record BuiltScript(PreparedScript Prepared, IReadOnlyDictionary<string, string> Environment)
{
    public string AssemblyPath => Prepared.Project.AssemblyPath;
}

/// <summary>The build step: parse, generate the project, restore it against the lock, compile it.</summary>
internal static partial class ScriptBuild
{
    /// <summary>Parses the script and generates its project; directive errors and, for a frozen build, a missing or different lock refuse it.</summary>
    public static PreparedScript Prepare(ScriptEngine engine, string scriptPath, bool frozen, string? lockFile = null, SchemaSnapshot? snapshot = null)
    {
        var script = Parse(scriptPath);
        string file = Path.GetFileName(script.Path);
        lockFile ??= ProjectGenerator.LockFilePathFor(script.Path);
        if (frozen)
        {
            if (!File.Exists(lockFile))
            {
                throw new RunThatException($"{file} has no lock file, and a frozen run uses exactly the lock: lock it first with `runthat lock {file}`.");
            }

            var locked = LockedPackages(File.ReadAllText(lockFile));
            var differ = script.Packages.Where(p => !locked.Any(l => string.Equals(l.Id, p.Id, StringComparison.OrdinalIgnoreCase) && string.Equals(l.Version, p.Version, StringComparison.OrdinalIgnoreCase)))
                .Select(p => p.Id + "@" + p.Version)
                .Concat(locked.Where(l => !script.Packages.Any(p => string.Equals(l.Id, p.Id, StringComparison.OrdinalIgnoreCase))).Select(l => l.Id + " (only in the lock)"))
                .ToList();
            if (differ.Count > 0)
            {
                throw new RunThatException($"{file}'s packages differ from its lock ({string.Join(", ", differ)}). Lock it again with `runthat lock {file}`, or run it without --frozen.");
            }
        }

        if (snapshot is null && File.Exists(SchemaSnapshot.PathFor(script.Path)))
        {
            snapshot = SchemaSnapshot.Parse(File.ReadAllText(SchemaSnapshot.PathFor(script.Path)), Path.GetFileName(SchemaSnapshot.PathFor(script.Path)));
        }

        snapshot = TakeModels(engine, script, snapshot, frozen);
        var project = ProjectGenerator.Generate(script, engine.Workspace.ProjectDirectoryFor(script.Path), lockFile, snapshot);
        return new PreparedScript(script, project, Workspace.FindNuGetConfig(script.Path));
    }

    /// <summary>
    /// Takes a model for each efcore connection the snapshot has none for, saves it beside the script and builds with it;
    /// a frozen build, or an engine without a model source, refuses with the connections' problems instead.
    /// </summary>
    private static SchemaSnapshot? TakeModels(ScriptEngine engine, ParsedScript script, SchemaSnapshot? snapshot, bool frozen)
    {
        var missing = TypedConnections.Resolve(script, snapshot).Where(c => c.Mode == ConnectionMode.EfCore && c.Provider is not null
            && snapshot?.Connections.ContainsKey(c.Name) != true && DatabaseProviders.EfCoreIn(script.Packages, c.Provider) is not null).ToList();
        if (missing.Count > 0 && (frozen || engine.ModelSource is null))
        {
            throw new RunThatException(string.Join(Environment.NewLine, missing.Select(c => c.Problem)));
        }

        foreach (var connection in missing)
        {
            var (model, freshness) = engine.ModelSource!.Take(connection.Name, connection.Provider!.Id);
            string path = SchemaSnapshot.SaveConnection(script.Path, connection.Name, model);
            engine.Log.WriteLine($"Took the model of '{connection.Name}' from {freshness} into {Path.GetFileName(path)}.");
            snapshot ??= new SchemaSnapshot();
            snapshot.Connections[connection.Name] = model;
        }

        return snapshot;
    }

    /// <summary>The parsed script; directive errors refuse it, each as <c>file(line): message</c>.</summary>
    public static ParsedScript Parse(string scriptPath)
    {
        var script = ScriptParser.ParseFile(scriptPath);
        string file = Path.GetFileName(script.Path);
        return script.HasErrors
            ? throw new RunThatException(string.Join(Environment.NewLine, script.Errors.Select(e => $"{file}({e.Line}): {e.Message}")))
            : script;
    }

    /// <summary>Restores the project: a frozen restore in locked mode, any other writing or updating the lock file.</summary>
    public static void Restore(ScriptEngine engine, PreparedScript prepared, bool frozen, params string[] extra)
    {
        List<string> arguments = ["restore", prepared.Project.ProjectPath, "-nologo", "-v", "q", .. extra];
        if (frozen) arguments.Add("--locked-mode");
        if (prepared.ConfigFile is not null) arguments.AddRange(["--configfile", prepared.ConfigFile]);
        var result = DotNetCli.Capture(arguments, prepared.Project.ProjectDirectory);
        if (result.ExitCode != 0)
        {
            throw new RunThatException($"Restoring {Path.GetFileName(prepared.Script.Path)}'s packages failed:{Environment.NewLine}{Redactor.Redact(Problems(result.Output))}");
        }
    }

    /// <summary>Compiles the restored project; errors come back on the script's own lines.</summary>
    public static void Compile(PreparedScript prepared, params string[] extra)
    {
        var result = DotNetCli.Capture(["build", prepared.Project.ProjectPath, "--no-restore", "-nologo", "-v", "q", "-clp:NoSummary", .. extra], prepared.Project.ProjectDirectory);
        if (result.ExitCode != 0)
        {
            throw new RunThatException($"{Path.GetFileName(prepared.Script.Path)} doesn't build:{Environment.NewLine}{Redactor.Redact(Problems(result.Output))}");
        }
    }

    /// <summary>The error lines of a dotnet command's output, each once, without the project suffix and with the script's path cut to its name.</summary>
    internal static string Problems(string output)
    {
        var lines = output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(l => l.Contains(": error ", StringComparison.OrdinalIgnoreCase))
            .Select(l => ProjectSuffix().Replace(l, ""))
            .Select(l => ErrorPath().Replace(l, m => Path.GetFileName(m.Groups["path"].Value) + m.Groups["at"].Value))
            .Distinct()
            .ToList();
        return lines.Count > 0 ? string.Join(Environment.NewLine, lines) : output.Trim();
    }

    /// <summary>The direct packages a NuGet lock file holds, with the versions they resolved to.</summary>
    public static IReadOnlyList<PackageRef> LockedPackages(string lockJson)
    {
        using var doc = JsonDocument.Parse(lockJson);
        List<PackageRef> packages = [];
        if (!doc.RootElement.TryGetProperty("dependencies", out var frameworks)) return packages;
        foreach (var framework in frameworks.EnumerateObject())
        {
            foreach (var package in framework.Value.EnumerateObject())
            {
                if (package.Value.TryGetProperty("type", out var type) && type.GetString() == "Direct"
                    && !packages.Any(p => string.Equals(p.Id, package.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    string requested = package.Value.TryGetProperty("requested", out var r) ? r.GetString() ?? "" : "";
                    // "[1.2.3, )" is what NuGet writes for a plain "1.2.3"; a range stays as written.
                    var plain = PlainRange().Match(requested);
                    packages.Add(new PackageRef(package.Name, plain.Success ? plain.Groups[1].Value : requested));
                }
            }
        }

        return packages;
    }

    [GeneratedRegex(@"\s*\[[^\]]*\.csproj\]\s*$")]
    private static partial Regex ProjectSuffix();

    [GeneratedRegex(@"^(?<path>[^(]+\.cs)(?<at>\(\d+,\d+\))")]
    private static partial Regex ErrorPath();

    [GeneratedRegex(@"^\[([^,\]]+),\s*\)$")]
    private static partial Regex PlainRange();
}
