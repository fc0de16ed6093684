namespace RunThat.Engine;

/// <summary>Result of inspecting one package across the configured feeds.</summary>
public sealed record PackageInfoResult(
    int Version,
    string Id,
    string ConfigFile,
    bool HasMapping,
    string? LatestStable,
    string? LatestPrerelease,
    IReadOnlyList<InfoFeed> Feeds,
    IReadOnlyList<InfoVersion> Versions,
    PackageDetails? Selected,
    IReadOnlyList<string> Problems);

/// <summary>Feed row in a package-info result.</summary>
public sealed record InfoFeed(
    string Name,
    string Url,
    bool Allowed,
    int Versions,
    IReadOnlyList<string> Problems);

/// <summary>Version row in a package-info result.</summary>
public sealed record InfoVersion(
    string Version,
    bool Prerelease,
    IReadOnlyList<string> Sources,
    DateTimeOffset? Published,
    long? Downloads,
    PackageDeprecation? Deprecation,
    bool Vulnerable,
    IReadOnlyList<PackageVulnerability> Vulnerabilities);

/// <summary>Deprecation information projected from NuGet package metadata.</summary>
public sealed record PackageDeprecation(
    string? Message,
    IReadOnlyList<string> Reasons,
    PackageDependency? AlternatePackage);

/// <summary>One advisory attached to a package version.</summary>
public sealed record PackageVulnerability(
    string? Severity,
    string AdvisoryUrl);
