namespace RunThat.Engine;

/// <summary>One feed as the NuGet.Config chain leaves it: its name, where it is, whether it's enabled, the file that added it (null for NuGet's own default), and whether that chain holds credentials for it.</summary>
public sealed record NuGetSource(string Name, string Source, bool Enabled, string? File, bool HasCredentials)
{
    /// <summary>Where the feed is: its URL or rooted folder as written, and a relative folder taken from the folder of the NuGet.Config that added it, as restore takes it.</summary>
    public string Location => File is not null && !Uri.TryCreate(Source, UriKind.Absolute, out _)
        ? Path.GetFullPath(Source, Path.GetDirectoryName(File)!)
        : Source;
}

/// <summary>One NuGet.Config in the chain: where it is, whether it exists, its kind ("user", "machine" or "folder"), the feeds it added, and whether it cleared the ones above it.</summary>
public sealed record NuGetConfigFile(string Path, bool Exists, string Kind, IReadOnlyList<string> Added, bool WipedSources);

/// <summary>Where NuGet's own settings live: the user NuGet.Config, the folder of machine-wide configs, and the global packages folder.</summary>
public sealed record NuGetLocations(string UserConfig, string? MachineConfigFolder, string? GlobalPackagesFolder = null)
{
    /// <summary>This machine's: where NuGet itself reads them from.</summary>
    public static NuGetLocations Default { get; } = ForThisMachine();

    private static NuGetLocations ForThisMachine()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string packages = Environment.GetEnvironmentVariable("NUGET_PACKAGES") is { Length: > 0 } set ? set : Path.Combine(home, ".nuget", "packages");
        if (OperatingSystem.IsWindows())
        {
            return new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NuGet", "NuGet.Config"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "NuGet", "Config"), packages);
        }

        return new(Path.Combine(home, ".nuget", "NuGet", "NuGet.Config"),
            OperatingSystem.IsMacOS() ? "/Library/Application Support/NuGet/Config" : "/etc/opt/NuGet/Config", packages);
    }
}
