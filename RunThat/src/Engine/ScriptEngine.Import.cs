using NuGet.Versioning;

namespace RunThat.Engine;

public sealed partial class ScriptEngine
{
    /// <summary>
    /// Turns a <c>.linq</c> query into a script and, unless <see cref="ImportOptions.Lock"/> is false,
    /// locks it. A package the query doesn't pin takes its pin from <see cref="ImportOptions.Pins"/>, else
    /// the highest version already in the NuGet packages folders; with neither the import fails. What the
    /// script can't carry over is warned about on <see cref="Log"/> and in the result. A failed lock
    /// leaves the script written and is reported in <see cref="ImportResult.LockError"/>.
    /// </summary>
    public ImportResult Import(string path, ImportOptions options)
    {
        string source = Path.GetFullPath(path);
        if (!File.Exists(source))
        {
            throw new RunThatException($"Query not found: {source}");
        }

        string file = Path.GetFileName(source);
        var query = LinqPadBridge.Read(source);
        var folders = options.PackageFolders ?? (Workspace.NuGet.GlobalPackagesFolder is string global ? [global] : []);
        var packages = query.Packages.Select(p => p with
        {
            Version = options.Pins?.FirstOrDefault(pin => string.Equals(pin.Id, p.Id, StringComparison.OrdinalIgnoreCase))?.Version
                ?? (p.Version.Length > 0 ? p.Version : HighestLocalVersion(folders, p.Id, p.Prerelease) ?? ""),
        }).ToList();
        var converted = LinqPadBridge.Convert(query with { Packages = packages });
        var missing = packages.Where(p => p.Version.Length == 0).Select(p => p.Id).ToList();
        if (missing.Count > 0)
        {
            throw new RunThatException($"{file} doesn't pin a version of {string.Join(", ", missing)}, and this machine's NuGet packages folders have none. " +
                $"Pass the version with --pin, for example --pin {missing[0]}@<version>.");
        }

        string script = options.Output is not { Length: > 0 } output ? Path.ChangeExtension(source, ".cs")
            : output.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) && !Directory.Exists(output) ? Path.GetFullPath(output)
            : Path.Combine(Path.GetFullPath(output), Path.GetFileNameWithoutExtension(source) + ".cs");
        if (File.Exists(script) && !options.Force)
        {
            throw new RunThatException($"{script} already exists. Pass --force to replace it, or choose another output with -o.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        File.WriteAllText(script, converted.Text);
        Log.WriteLine($"Imported {file} into {script}.");
        foreach (string warning in converted.Warnings)
        {
            Log.WriteLine("Warning: " + warning);
        }

        string? lockError = null;
        if (options.Lock)
        {
            try
            {
                Lock(script);
            }
            catch (RunThatException error)
            {
                lockError = error.Message;
                Log.WriteLine($"{Path.GetFileName(script)} was written but not locked: {error.Message}");
            }
        }

        return new ImportResult(script, packages.Select(p => new PackageRef(p.Id, p.Version)).ToList(), converted.Warnings, options.Lock && lockError is null, lockError);
    }

    /// <summary>
    /// The highest version of the package in the folders (each laid out as NuGet's global packages
    /// folder: lower-case id, then a folder per version), leaving prereleases out unless allowed.
    /// </summary>
    private static string? HighestLocalVersion(IEnumerable<string> folders, string id, bool prerelease) =>
        folders.Select(f => Path.Combine(f, id.ToLowerInvariant()))
            .Where(Directory.Exists)
            .SelectMany(Directory.EnumerateDirectories)
            .Select(folder => NuGetVersion.TryParse(Path.GetFileName(folder), out var version) ? version : null)
            .Where(version => version is not null && (prerelease || !version.IsPrerelease))
            .Max()?.ToNormalizedString();
}
