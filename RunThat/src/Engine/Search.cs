namespace RunThat.Engine;

/// <summary>
/// The result of searching packages across the feeds from RunThat's configuration.
/// </summary>
public sealed record PackageSearchResult(int Version,
    string Query,
    bool Prerelease,
    string? ConfigFile,
    bool HasMapping,
    IReadOnlyList<SearchFeed> Feeds,
    IReadOnlyList<SearchPackage> Packages,
    IReadOnlyList<string> Problems);

/// <summary>
/// Searched a feed from the configuration.
/// </summary>
public sealed record SearchFeed(string Name,
    string Url,
    int Results,
    int Hidden,
    IReadOnlyList<string> Problems);

/// <summary>
/// A package found by searching one or more feeds.
/// </summary>
public sealed record SearchPackage(string Id,
    string LatestVersion,
    string? Description,
    string? Authors,
    string? Owners,
    long? TotalDownloads,
    string? ProjectUrl,
    string? Source,
    IReadOnlyList<FeedVersion> FoundOn);

/// <summary>
/// A feed that the package was on, and the version they have.
/// </summary>
public sealed record FeedVersion(string Source, string LatestVersion);
