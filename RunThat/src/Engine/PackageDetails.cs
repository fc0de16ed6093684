namespace RunThat.Engine;

/// <summary>
/// License metadata for a package: a license expression, a license URL, both, or neither.
/// </summary>
public sealed record PackageLicense(
    string? Expression,
    string? Url);

/// <summary>
/// A group of dependencies for a single target framework.
/// </summary>
public sealed record DependencyGroup(
    string TargetFramework,
    IReadOnlyList<PackageDependency> Dependencies);

/// <summary>
/// One dependency within a DependencyGroup. Range is kept as a plain string and nothing here parses
/// or checks it, so any version range text passes through unchanged, and an empty Range is not
/// rejected.
/// </summary>
public sealed record PackageDependency(
    string Id,
    string Range);

/// <summary>
/// Everything the Package discovery panel needs to show for a single package.
/// </summary>
public sealed record PackageDetails(
    string? Version,
    string Source,
    bool DetailsAvailable,
    string? Description,
    string? Authors,
    string? Owners,
    string? ProjectUrl,
    PackageLicense? License,
    string? Tags,
    DateTimeOffset? Published,
    long? TotalDownloads,
    PackageDeprecation? Deprecation,
    bool Vulnerable,
    IReadOnlyList<PackageVulnerability> Vulnerabilities,
    IReadOnlyList<DependencyGroup> DependencyGroups);
