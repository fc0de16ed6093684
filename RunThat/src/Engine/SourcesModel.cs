using System.Collections.Generic;

namespace RunThat.Engine;

/// <summary>Which feeds each package comes from, as resolved from the config.</summary>
public sealed record SourcesReport(
    int Version,
    string Script,
    string? ConfigFile,
    string ConfigDescription,
    IReadOnlyList<SourceFeed> Feeds,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Mapping,
    bool Locked,
    IReadOnlyList<PackageFeeds> Packages,
    string? Warning,
    IReadOnlyList<NuGetConfigFile> ConfigChain,
    EditTarget EditTarget,
    bool ClearsAbove);

/// <summary>A feed as declared in a nuget.config (or from a command-line key).</summary>
public sealed record SourceFeed(
    string Name,
    string Url,
    bool Enabled,
    string DefinedIn,
    bool Credentials);

/// <summary>The file a <c>sources</c> verb would write.</summary>
public sealed record EditTarget(string Path, bool Exists);

/// <summary>Outcome of a <c>sources</c> change verb — how the config actually reads
///  afterwards.</summary>
public sealed record SourcesChangeResult(
    int Version,
    IReadOnlyList<string> Changed,
    string Message,
    IReadOnlyList<string> Notes,
    SourcesReport Sources);

/// <summary>How the effective config chain routes a package to its feed(s).</summary>
public sealed record SourceWhichResult(
    int Version,
    string Id,
    IReadOnlyList<string> Feeds,
    string? Rule,
    string? Reason);

/// <summary>Whether a feed answers: a folder feed exists, an http(s) feed serves its index. Name is null for a bare URL or folder.</summary>
public sealed record SourceTestResult(
    int Version,
    bool Ok,
    string? Name,
    string Url,
    string Message);

/// <summary>One package of a script and the feeds it may come from, with why.</summary>
public sealed record PackageFeeds(
    string Id,
    string Version,
    IReadOnlyList<string> Sources,
    string? Pattern,
    string Reason);
