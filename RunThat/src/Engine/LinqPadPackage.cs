namespace RunThat.Engine;

/// <summary>
/// One imported LINQPad NuGet package: its id, the version to fetch, and whether it is a prerelease.
/// </summary>
public sealed record LinqPadPackage(string Id, string Version, bool Prerelease);
