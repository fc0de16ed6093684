/*
 * Import settings with a default for each, so callers set only what they change.
 */
namespace RunThat.Engine;

public sealed record ImportOptions(
    string? Output = null,
    IReadOnlyList<PackageRef>? Pins = null,   // id/version overrides
    bool Force = false,
    bool Lock = true,
    IReadOnlyList<string>? PackageFolders = null);
