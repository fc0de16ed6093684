using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RunThat.Engine.Compiling;

namespace RunThat.Engine;

/// <summary>Check, export, unpack and publish: a script's lock carried into a single-file copy or a published folder.</summary>
public sealed partial class ScriptEngine
{
    /// <summary>The file that marks a folder as one runthat published, so a later publish may replace it.</summary>
    private const string PublishMarker = ".runthat-published";

    /// <summary>
    /// Checks this machine can run the script exactly as locked, without running it: one <c>ok</c> or
    /// <c>FAIL</c> line per step (directives, lock, the copy against <paramref name="source"/> when
    /// given, runtime, restore, compile). Returns 0 when every step is ok, 1 otherwise.
    /// </summary>
    public int Check(string script, string? source = null)
    {
        var failed = false;
        bool Step(string name, Func<string> step)
        {
            try
            {
                var detail = step();
                Log.WriteLine(detail.Length == 0 ? $"ok   {name}" : $"ok   {name}: {detail}");
                return true;
            }
            catch (Exception e) when (e is RunThatException or JsonException)
            {
                failed = true;
                Log.WriteLine($"FAIL {name}: {e.Message}");
                return false;
            }
        }

        var parsed = ScriptParser.ParseFile(script);
        var file = Path.GetFileName(parsed.Path);
        var text = File.ReadAllText(parsed.Path);
        if (!Step("directives", () =>
            {
                ScriptBuild.Parse(parsed.Path);
                return "";
            }))
        {
            return 1;
        }

        PreparedScript? prepared = null;
        Step("lock", () =>
        {
            var (lockFile, snapshot) = EmbeddedFiles(parsed.Path);
            var locked = ScriptBuild.Prepare(this, parsed.Path, frozen: true, lockFile, snapshot);
            if (EmbeddedLock.Read(text) is not { } embedded)
            {
                prepared = locked;
                return $"{Path.GetFileName(locked.Project.LockFilePath)} matches the script's packages";
            }

            if (CopyHash(text, embedded) != embedded.SourceHash)
                throw new RunThatException($"{file} was changed after it was exported from {embedded.SourceName}, so its embedded lock no longer matches it. Export it again from {embedded.SourceName}.");
            prepared = locked;
            return $"embedded, exported {embedded.ExportedOn} from {embedded.SourceName}, matches the script";
        });

        if (source is not null)
        {
            Step("source", () =>
            {
                var name = Path.GetFileName(source);
                var embedded = EmbeddedLock.Read(text) ?? throw new RunThatException($"{file} has no embedded lock, so it isn't an exported copy of {name}.");
                var (sourceText, lockJson, schemaJson) = ExportParts(Path.GetFullPath(source));
                return CopyHash(text, embedded) == EmbeddedLock.SourceHash(sourceText, lockJson, schemaJson)
                    ? $"up to date with {name} and its lock"
                    : throw new RunThatException($"{file} is out of date with {name} or its lock: export it again with `runthat export {name}`.");
            });
        }

        Step("runtime", () => RuntimeFor(prepared?.Project.TargetFramework ?? ProjectGenerator.TargetFrameworkFor(parsed, null).Tfm));

        // Restore and compile need the lock, so they are left out when the lock step failed.
        if (prepared is { } ready && Step("restore", () =>
            {
                ScriptBuild.Restore(this, ready, frozen: true);
                return "the locked packages, from " + (ready.ConfigFile ?? "the machine's feeds");
            }))
        {
            Step("compile", () =>
            {
                ScriptBuild.Compile(ready);
                return "";
            });
        }

        return failed ? 1 : 0;
    }

    /// <summary>
    /// Where an export writes: <c>dist/&lt;script&gt;.cs</c> beside the script without a destination;
    /// a <c>.cs</c> destination is the file; any other is a folder that gets <c>&lt;script&gt;.cs</c>.
    /// </summary>
    public static string ExportPathFor(string script, string? destination)
    {
        var name = Path.GetFileName(script);
        if (destination is null)
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(script))!, "dist", name);
        }

        var full = Path.GetFullPath(destination);
        return full.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) ? full : Path.Combine(full, name);
    }

    /// <summary>
    /// Writes a locked script's single-file copy, its lock (and schema snapshot, when it has one)
    /// embedded at the end, to <see cref="ExportPathFor"/>; returns the path written. The script and
    /// its lock aren't changed.
    /// </summary>
    public string Export(string script, string? output)
    {
        var full = Path.GetFullPath(script);
        var name = Path.GetFileName(full);
        var target = ExportPathFor(full, output);
        if (string.Equals(target, full, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new RunThatException($"The copy would overwrite {name} itself: export it into another folder.");
        }

        var (text, lockJson, schemaJson) = ExportParts(full);
        // A lock that differs from the script's packages would give a copy no frozen run accepts.
        ScriptBuild.Prepare(this, full, frozen: true);
        var copy = EmbeddedLock.Append(text, lockJson, name, DateOnly.FromDateTime(DateTime.Now), schemaJson);
        if (schemaJson is not null)
        {
            copy = EmbeddedSchema.Append(copy, schemaJson);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.WriteAllText(target, copy);
        Log.WriteLine($"Exported {name} to {target} with its lock inside. It runs anywhere with `runthat run --frozen {Path.GetFileName(target)}`.");
        return target;
    }

    /// <summary>
    /// Turns an exported copy back into a script: the blocks stripped, its lock written to
    /// <c>&lt;script&gt;.lock.json</c> and its snapshot, when it carries one, to
    /// <c>&lt;script&gt;.schema.json</c> beside it. Existing files are only overwritten with <paramref name="force"/>.
    /// </summary>
    public void Unpack(string copy, bool force)
    {
        var full = Path.GetFullPath(copy);
        var name = Path.GetFileName(full);
        if (!File.Exists(full))
        {
            throw new RunThatException($"Script not found: {full}");
        }

        var text = File.ReadAllText(full);
        var embedded = EmbeddedLock.Read(text) ?? throw new RunThatException($"{name} has no embedded lock, so it isn't an exported copy and there's nothing to unpack.");
        var schema = EmbeddedSchema.Read(text);
        var lockFile = ProjectGenerator.LockFilePathFor(full);
        var schemaFile = SchemaSnapshot.PathFor(full);
        string[] files = schema is null ? [lockFile] : [lockFile, schemaFile];
        if (!force && files.FirstOrDefault(File.Exists) is { } existing)
        {
            throw new RunThatException($"{Path.GetFileName(existing)} already exists beside {name}. Unpack with --force to overwrite it.");
        }

        File.WriteAllText(lockFile, embedded.LockJson);
        if (schema is not null)
        {
            File.WriteAllText(schemaFile, schema);
        }

        File.WriteAllText(full, EmbeddedLock.Strip(EmbeddedSchema.Strip(text)));
        Log.WriteLine($"Unpacked {name}: its lock is in {Path.GetFileName(lockFile)}" + (schema is null ? "." : $" and its schema snapshot in {Path.GetFileName(schemaFile)}."));
    }

    /// <summary>
    /// Publishes the script's project with <c>dotnet publish</c>, its packages exactly as locked, into
    /// <see cref="PublishOptions.Output"/> or <c>dist/&lt;script&gt;-&lt;rid&gt;</c> beside the script;
    /// returns the folder. Only a folder runthat published before, or an empty one, is replaced.
    /// </summary>
    public string Publish(string script, PublishOptions options)
    {
        var full = Path.GetFullPath(script);
        var name = Path.GetFileName(full);
        var rid = options.Runtime ?? RuntimeInformation.RuntimeIdentifier;
        var folder = Path.GetFullPath(options.Output ?? Path.Combine(Path.GetDirectoryName(full)!, "dist", $"{Path.GetFileNameWithoutExtension(full)}-{rid}"));
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any() && !File.Exists(Path.Combine(folder, PublishMarker)))
        {
            throw new RunThatException($"{folder} isn't empty and runthat didn't publish it, so it's left as it is. Publish into an empty or new folder.");
        }

        // NuGet's locked mode refuses a lock that has no section for the runtime, so the restore
        // for it writes to a copy of the lock, which may gain that section and nothing else.
        var (lockFile, snapshot) = EmbeddedFiles(full);
        lockFile ??= ProjectGenerator.LockFilePathFor(full);
        var projectDirectory = Workspace.ProjectDirectoryFor(full);
        Directory.CreateDirectory(projectDirectory);
        var publishLock = Path.Combine(projectDirectory, "publish.lock.json");
        File.Delete(publishLock);
        if (File.Exists(lockFile))
        {
            File.Copy(lockFile, publishLock);
        }

        var prepared = ScriptBuild.Prepare(this, full, frozen: true, publishLock, snapshot);
        string[] properties = ["-r", rid, "-p:SelfContained=" + (options.SelfContained ? "true" : "false"), "-p:PublishSingleFile=" + (options.SingleFile ? "true" : "false")];
        ScriptBuild.Restore(this, prepared, frozen: false, properties);
        var changed = ChangedPackages(File.ReadAllText(lockFile), File.ReadAllText(publishLock));
        if (changed.Count > 0)
        {
            throw new RunThatException($"Publishing {name} for {rid} would change packages from its lock ({string.Join(", ", changed)}), so nothing was published. Lock it again with `runthat lock {name}`.");
        }

        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }

        // The marker goes in first, so a publish that fails halfway leaves a folder runthat may replace.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, PublishMarker), $"Published by runthat from {full}; runthat replaces this folder when it publishes again.{Environment.NewLine}");
        var result = DotNetCli.Capture(["publish", prepared.Project.ProjectPath, "--no-restore", "-nologo", "-v", "q", "-o", folder, .. properties], projectDirectory);
        if (result.ExitCode != 0)
        {
            throw new RunThatException($"{name} doesn't publish:{Environment.NewLine}{Redactor.Redact(ScriptBuild.Problems(result.Output))}");
        }

        Log.WriteLine($"Published {name} for {rid} ({(options.SelfContained ? "self-contained" : "framework-dependent")}{(options.SingleFile ? ", single file" : "")}) " +
            $"to {folder}: its program is {ProjectGenerator.AssemblyName}.");
        return folder;
    }

    /// <summary>
    /// For an exported copy, its embedded lock written to a file in its project folder and its
    /// embedded snapshot; for any other script nulls, so the files beside it are used.
    /// </summary>
    private (string? LockFile, SchemaSnapshot? Snapshot) EmbeddedFiles(string script)
    {
        var full = Path.GetFullPath(script);
        var text = File.Exists(full) ? File.ReadAllText(full) : "";
        if (EmbeddedLock.Read(text) is not { } embedded)
        {
            return (null, null);
        }

        var projectDirectory = Workspace.ProjectDirectoryFor(full);
        Directory.CreateDirectory(projectDirectory);
        var lockFile = Path.Combine(projectDirectory, "embedded.lock.json");
        if (!File.Exists(lockFile) || File.ReadAllText(lockFile) != embedded.LockJson)
        {
            File.WriteAllText(lockFile, embedded.LockJson);
        }

        var schema = EmbeddedSchema.Read(text);
        return (lockFile, schema is null ? null : SchemaSnapshot.Parse(schema, $"{Path.GetFileName(full)}'s embedded schema snapshot"));
    }

    /// <summary>
    /// What an export of the script embeds: its text ending in a line break (the text Strip gives
    /// back, so the hash holds for the copy's body), its lock, and its schema snapshot when it has one.
    /// </summary>
    private static (string Text, string Lock, string? Schema) ExportParts(string script)
    {
        var name = Path.GetFileName(script);
        var lockFile = ProjectGenerator.LockFilePathFor(script);
        if (!File.Exists(lockFile))
        {
            throw new RunThatException($"{name} isn't locked, so it can't be exported: lock it first with `runthat lock {name}`.");
        }

        var text = File.ReadAllText(script);
        if (text.Length > 0 && !text.EndsWith('\n'))
        {
            text += text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        }

        var schemaFile = SchemaSnapshot.PathFor(script);
        return (text, File.ReadAllText(lockFile), File.Exists(schemaFile) ? File.ReadAllText(schemaFile) : null);
    }

    /// <summary>The source hash an exported copy's lock block should carry for the copy as it is now.</summary>
    private static string CopyHash(string copyText, EmbeddedLockInfo embedded) =>
        EmbeddedLock.SourceHash(EmbeddedLock.Strip(EmbeddedSchema.Strip(copyText)), embedded.LockJson, EmbeddedSchema.Read(copyText));

    /// <summary>
    /// The lock's packages whose entries the lock a restore for a runtime wrote has changed or lost.
    /// Packages only the restore added are the SDK's own for publishing (the trim analyzers a
    /// single-file publish brings), not the script's.
    /// </summary>
    private static List<string> ChangedPackages(string lockJson, string restoredJson)
    {
        var before = JsonNode.Parse(lockJson)?["dependencies"] as JsonObject ?? [];
        var after = JsonNode.Parse(restoredJson)?["dependencies"] as JsonObject ?? [];
        return before.SelectMany(framework => (framework.Value as JsonObject ?? [])
                .Where(p => !JsonNode.DeepEquals(p.Value, after[framework.Key]?[p.Key]))
                .Select(p => p.Key))
            .Distinct()
            .ToList();
    }

    /// <summary>Which installed .NET runtime the target framework runs on; none that fits is a failure.</summary>
    private static string RuntimeFor(string targetFramework)
    {
        var wanted = TargetFrameworkVersion().Match(targetFramework);
        if (!wanted.Success)
        {
            throw new RunThatException($"{targetFramework} isn't a .NET target framework a script runs on.");
        }

        int major = int.Parse(wanted.Groups[1].Value), minor = int.Parse(wanted.Groups[2].Value);
        var installed = DotNetCli.Capture(["--list-runtimes"]).Output;
        // A runtime of the same major version and at least the minor one runs it (roll-forward's default).
        var fits = installed.Split('\n').Select(l => InstalledRuntime().Match(l.Trim())).Where(m => m.Success)
            .FirstOrDefault(m => int.Parse(m.Groups[1].Value) == major && int.Parse(m.Groups[2].Value) >= minor);
        return fits is not null
            ? $"{targetFramework} runs on Microsoft.NETCore.App {fits.Groups["version"].Value}"
            : throw new RunThatException($"{targetFramework} needs the .NET {major}.{minor} runtime (Microsoft.NETCore.App {major}.{minor}), which isn't installed here. Install it from https://dot.net.");
    }

    [GeneratedRegex(@"^net(?:coreapp)?(\d+)\.(\d+)")]
    private static partial Regex TargetFrameworkVersion();

    [GeneratedRegex(@"^Microsoft\.NETCore\.App (?<version>(\d+)\.(\d+)\S*) ")]
    private static partial Regex InstalledRuntime();
}
