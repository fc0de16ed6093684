namespace RunThat.Engine;

/// <summary>
/// The layout of the runthat home folder (runthat under the local application data folder, or $RUNTHAT_HOME).
///
/// Each script gets its own project folder.
/// </summary>
public sealed class Workspace
{
    public Workspace(string root)
    {
        Root = Path.GetFullPath(root);
    }

    /// <summary>Everything runthat writes, such as the script projects.</summary>
    public string Root { get; }

    /// <summary>The sources, feed root and packages folder the runs resolve from.</summary>
    public NuGetLocations NuGet { get; init; } = NuGetLocations.Default;

    public static Workspace Default() =>
        new(Environment.GetEnvironmentVariable("RUNTHAT_HOME") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "runthat"));

    public string ProjectDirectoryFor(string scriptPath)
    {
        string full = Path.GetFullPath(scriptPath);
        // Windows paths are upper-cased before hashing so that two spellings differing only in
        // case map to one project folder; elsewhere case is kept since paths may be
        // case-sensitive.
        string comparable = OperatingSystem.IsWindows() ? full.ToUpperInvariant() : full;
        // Twelve hex characters are 48 bits of the SHA-256, e.g. "report-1a2b3c4d5e6f", which
        // keeps same-named scripts in different folders apart while keeping the path short.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(comparable)))[..12].ToLowerInvariant();
        return Path.Combine(Root, "projects", Path.GetFileNameWithoutExtension(full) + "-" + hash);
    }

    /// <summary>
    /// Walks from the script's folder up to the filesystem root, returning the first
    /// nuget.config found. Returns null when there is none.
    /// </summary>
    public static string? FindNuGetConfig(string scriptPath) =>
        FindNuGetConfigFrom(Path.GetDirectoryName(Path.GetFullPath(scriptPath))!);

    public static string? FindNuGetConfigFrom(string folder)
    {
        for (DirectoryInfo? current = new(Path.GetFullPath(folder)); current is not null; current = current.Parent)
        {
            // Files are listed and compared ignoring case so "NuGet.Config" is found on
            // case-sensitive filesystems too; the nearest folder wins, and a missing folder throws
            // from EnumerateFiles.
            FileInfo? config = current.EnumerateFiles().FirstOrDefault(f => string.Equals(f.Name, "nuget.config", StringComparison.OrdinalIgnoreCase));
            if (config is not null)
            {
                return config.FullName;
            }
        }

        return null;
    }
}
