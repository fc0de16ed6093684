using System.Xml;
using System.Xml.Linq;

namespace RunThat.Engine;

/// <summary>The package feeds a folder is set to restore from, as its NuGet.Config files say.</summary>
public sealed record NuGetSourceSettings(
    /// <summary>The NuGet.Config that named these feeds, or the folder's own if it carries them.</summary>
    string? ConfigFile,
    /// <summary>What to tell people when a feed in the list says where the feeds came from and that no packageSourceMapping narrows which one serves which package.</summary>
    string Description,
    /// <summary>Every feed the folder can restore from, in the order the settings add them. Includes any that are disabled, so they can be named rather than silently vanishing.</summary>
    IReadOnlyList<NuGetSource> Sources,
    /// <summary>Which feeds each package pattern comes from, when the settings say. Empty when they don't: any enabled feed can serve anything then.</summary>
    IReadOnlyDictionary<string, IReadOnlyList<string>> Mapping)
{
    private readonly IReadOnlyList<NuGetConfigFile> chain = [];

    /// <summary>The NuGet.Config files these settings were read from, in the order they were given, whether or not each exists.</summary>
    public IReadOnlyList<NuGetConfigFile> Chain { get => chain; init => chain = value; }

    // What the rest of this code asks for, rather than Sources itself, which is only ever all of
    // them: a disabled feed is kept (see above for why) but isn't one it's asked to restore from.
    /// <summary>The enabled feeds, in the order the settings put them, before any narrowing by a packageSourceMapping.</summary>
    public IReadOnlyList<NuGetSource> EnabledSources =>
        [.. Sources.Where(static s => s.Enabled)];

    /// <summary>Whether the settings say which feeds each package comes from, with a packageSourceMapping section somewhere in the chain.</summary>
    public bool HasMapping => Mapping.Count > 0;

    /// <summary>The feed that is <paramref name="name"/> ("nuget.org", "local-mirror"...), whether it's enabled or not.</summary>
    public NuGetSource? Find(string name) =>
        Sources.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The names of the enabled feeds <paramref name="packageId"/> may be restored from, in the order the settings list them.</summary>
    /// <remarks>
    /// With a packageSourceMapping, that's the enabled feeds the most specific pattern naming the package maps to (more than one when they're tied at the same specificity); without one, any enabled feed will do, so that's every feed the settings enable, in the same order.
    /// </remarks>
    public IReadOnlyList<string> SourcesFor(string packageId)
    {
        List<string> all = [.. EnabledSources.Select(static s => s.Name)];
        if (!HasMapping)
        {
            return all;
        }

        List<string> matches = MatchingFeeds(packageId);
        List<string> sources = [];
        // Keeps the order the settings list the feeds in, not the order they match.
        sources.AddRange(all.Where(name => matches.Contains(name, StringComparer.OrdinalIgnoreCase)));
        return sources;
    }

    /// <summary>The feeds mapped to the most specific packageSourceMapping pattern matching <paramref name="packageId"/>, whether or not they're enabled.</summary>
    private List<string> MatchingFeeds(string packageId)
    {
        int best = -1;
        List<string> matches = [];
        foreach (var (source, patterns) in Mapping)
        {
            foreach (string pattern in patterns)
            {
                int score = Score(pattern, packageId);
                // A non-matching pattern scores -1, and a weaker match than the best so far is
                // ignored; ties at the best score add their feed, so several feeds can share the
                // winning specificity.
                if (score < 0 || score < best)
                {
                    continue;
                }

                if (score > best)
                {
                    best = score;
                    // A strictly more specific pattern discards every feed collected for the
                    // weaker one. For "Foo.Bar", "Foo.*" scores 4 and "Foo.Bar" scores
                    // int.MaxValue, so only the exact pattern's feeds survive.
                    matches.Clear();
                }
                if (!matches.Contains(source, StringComparer.OrdinalIgnoreCase))
                {
                    matches.Add(source);
                }
            }
        }

        return matches;
    }

    /// <summary>What <see cref="SourcesFor(string)"/> resolves <paramref name="packageId"/> against, as it's shown by <c>runthat sources check</c>: the feeds, the pattern that decided them (null without a matching packageSourceMapping), and a sentence saying how.</summary>
    public (IReadOnlyList<string> Sources, string? Pattern, string Reason) Explain(string packageId)
    {
        IReadOnlyList<string> sources = SourcesFor(packageId);
        if (!HasMapping)
        {
            string reason = EnabledSources.Count == 0
                ? $"No package feed is enabled in {Description}, so {packageId} can't be restored."
                : $"There's no packageSourceMapping, so NuGet tries every enabled feed for {packageId}: {string.Join(", ", sources)}.";
            return (sources, null, reason);
        }

        string? pattern = BestPattern(packageId);
        // With a mapping, a package no pattern matches gets no feeds at all, unlike the no-mapping
        // case where every enabled feed applies.
        if (pattern is null)
        {
            return (sources, null, $"No packageSourceMapping pattern matches {packageId}, so restore will fail. Map it to a feed, for example with `runthat sources map {packageId} <feed>`.");
        }

        // Reached when a pattern matches but every feed it maps to is disabled or undefined;
        // MatchingFeeds is asked again because sources has already lost them.
        if (sources.Count == 0)
        {
            List<string> feeds = MatchingFeeds(packageId);
            return (sources, pattern, $"The most specific packageSourceMapping pattern for {packageId} is \"{pattern}\", and it maps only to {string.Join(", ", feeds)}, " +
                "which isn't an enabled feed, so restore will fail until one is enabled or the pattern is mapped to another feed.");
        }

        return pattern == "*"
            ? (sources, pattern, $"No more specific packageSourceMapping pattern matches {packageId}, so it may come from the feeds mapped to \"*\": {string.Join(", ", sources)}.")
            : (sources, pattern, $"The most specific packageSourceMapping pattern for {packageId} is \"{pattern}\", so it may only come from {string.Join(", ", sources)}.");
    }

    private string? BestPattern(string packageId)
    {
        string? pattern = null;
        int best = -1;
        foreach (var patterns in Mapping.Values)
            foreach (string candidate in patterns)
            {
                int score = Score(candidate, packageId);
                // Strictly greater only, so among tied patterns the first one met keeps the place;
                // the feeds themselves come from MatchingFeeds, which collects every tied one.
                if (score > best)
                {
                    pattern = candidate;
                    best = score;
                }
            }

        return pattern;
    }

    /// <summary>How specific a packageSourceMapping <paramref name="pattern"/> is if it matches <paramref name="id"/>, or -1 if it doesn't. More characters in front of a trailing <c>*</c> is more specific than fewer, and an exact ID beats any pattern naming it with a <c>*</c>.</summary>
    private static int Score(string pattern, string id)
    {
        if (pattern.EndsWith('*'))
        {
            string prefix = pattern[..^1];
            // The score is the prefix length, so "*" scores 0 and matches every ID; an ID equal to
            // the prefix, such as "Foo." for "Foo.*", also matches.
            return id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? prefix.Length : -1;
        }

        // int.MaxValue puts an exact ID above any prefix pattern, whatever its length.
        return string.Equals(pattern, id, StringComparison.OrdinalIgnoreCase) ? int.MaxValue : -1;
    }

    /// <summary>A sentence to tell the person running the script about, or null when there's nothing to: either one feed is all there is, or a packageSourceMapping says which feed each package comes from so listing more adds nothing.</summary>
    public string? Warning()
    {
        // Zero or one enabled feed can't be ambiguous, and a mapping already settles which feed
        // serves each package.
        if (EnabledSources.Count <= 1 || HasMapping)
        {
            return null;
        }

        return $"{EnabledSources.Count} package feeds are enabled ({string.Join(", ", EnabledSources.Select(static s => s.Name))}) and {Description} has no " +
            "packageSourceMapping, so any of them could serve a package with a given name. Add a <packageSourceMapping> section to nuget.config to say which feed each package comes from.";
    }
}

/// <summary>Which package feeds a folder is set to restore from, according to NuGet's own settings rather than the dotnet CLI's <c>--source</c>.</summary>
public static class NuGetSources
{
    /// <summary>nuget.org's package index, the feed NuGet uses when nothing else is configured.</summary>
    public const string NuGetOrg = "https://api.nuget.org/v3/index.json";

    /// <summary>The feeds for the NuGet.Config that would apply to a script in <paramref name="scriptPath"/>'s folder.</summary>
    /// <remarks>
    /// That's the nearest NuGet.Config at or above the folder, as <see cref="Workspace.FindNuGetConfigFrom"/> finds it; without one, the user NuGet.Config (or nuget.org alone if there is none) together with the machine-wide configs.
    /// </remarks>
    public static NuGetSourceSettings For(string scriptPath, NuGetLocations? locations = null) =>
        ForFolder(Path.GetDirectoryName(Path.GetFullPath(scriptPath))!, locations);

    /// <inheritdoc cref="For(string, NuGetLocations?)"/>
    public static NuGetSourceSettings ForFolder(string folder, NuGetLocations? locations = null)
    {
        locations ??= NuGetLocations.Default;
        string? own = Workspace.FindNuGetConfigFrom(folder);
        if (own is not null)
        {
            // The nearest NuGet.Config replaces the user and machine-wide ones entirely, so only
            // that one file is read here.
            return Read(own, own, Path.GetFileName(own));
        }

        // The user config always comes first in this list, even when it doesn't exist, because
        // Merge treats a missing "user" entry as nuget.org and the description below looks at
        // files[0] to tell which case applies.
        List<(string path, string kind, XElement? root)> files = [(locations.UserConfig, "user", File.Exists(locations.UserConfig) ? Load(locations.UserConfig) : null)];
        files.AddRange(MachineConfigs(locations).Select(path => (path, "machine", (XElement?)Load(path))));
        return Merge(files, configFile: null, files[0].root is null ? "NuGet's default settings" : "your user NuGet.Config");
    }

    /// <summary>
    /// Sorted by name ignoring case so the machine-wide configs are merged in a fixed order
    /// whatever the file system enumerates.
    /// </summary>
    private static IEnumerable<string> MachineConfigs(NuGetLocations locations) =>
        locations.MachineConfigFolder is { } folder && Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.config").Order(StringComparer.OrdinalIgnoreCase)
            : [];

    internal static XElement Load(string path)
    {
        try
        {
            // A document with no root is reported like any other malformed file rather than
            // returning null.
            return XDocument.Load(path).Root ?? throw new XmlException("no root element");
        }
        catch (XmlException e)
        {
            throw new RunThatException(path + " isn't valid XML: " + e.Message);
        }
    }

    internal static NuGetSourceSettings Read(string path, string? configFile, string description) =>
        Merge([(path, "folder", Load(path))], configFile, description);

    private static NuGetSourceSettings Merge(IReadOnlyList<(string path, string kind, XElement? root)> files, string? configFile, string description)
    {
        List<(string Name, string Source, string? File)> sources = [];
        Dictionary<string, bool> disabled = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, List<string>> mapping = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> credentials = new(StringComparer.OrdinalIgnoreCase);
        List<NuGetConfigFile> chain = [];

        // Files are read last to first, so the first file given (the user config) is applied last
        // and its adds, clears and disabled entries override the machine-wide ones; reading them
        // in the given order would let machine configs win.
        foreach ((string path, string kind, XElement? root) in files.Reverse())
        {
            if (root is null)
            {
                // NuGet's own default, nuget.org, stands in for a user NuGet.Config that doesn't exist,
                // and the file is recorded as missing rather than as read.
                if (kind == "user")
                {
                    // nuget.org is added in the user file's place in the order, so a machine
                    // config read earlier can be cleared by nothing after it, but a later file can
                    // still override it by name.
                    sources.Add(("nuget.org", NuGetOrg, null));
                }

                chain.Add(new NuGetConfigFile(path, Exists: false, kind, [], WipedSources: false));
                continue;
            }

            List<string> added = [];
            bool wiped = false;
            foreach (XElement element in root.Element("packageSources")?.Elements() ?? [])
            {
                if (element.Name.LocalName == "clear")
                {
                    // Drops every feed added before it, from this file or from those read earlier.
                    sources.Clear();
                    wiped = true;
                    continue;
                }

                if (element.Name.LocalName != "add" || (string?)element.Attribute("key") is not { } key
                    || (string?)element.Attribute("value") is not { } value)
                {
                    continue;
                }

                // A feed added again under the same name, in any case, replaces the earlier entry
                // and moves to the end, so a later file can repoint a feed and the list keeps one
                // entry per name.
                sources.RemoveAll(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));
                sources.Add((key, value, path));
                // Same rule for this file's own record of what it added: a key added twice appears
                // once, in the position of its last add.
                added.RemoveAll(name => string.Equals(name, key, StringComparison.OrdinalIgnoreCase));
                added.Add(key);
            }

            chain.Add(new NuGetConfigFile(path, Exists: true, kind, added, wiped));

            foreach (XElement element in root.Element("disabledPackageSources")?.Elements() ?? [])
            {
                if (element.Name.LocalName == "clear")
                {
                    disabled.Clear();
                }
                else if (element.Name.LocalName == "add" && (string?)element.Attribute("key") is { } key)
                {
                    // Only a value of "true" disables the feed; any other value, or none,
                    // re-enables it, which lets a later file undo an earlier one's disabling.
                    disabled[key] = string.Equals((string?)element.Attribute("value"), "true", StringComparison.OrdinalIgnoreCase);
                }
            }

            foreach (XElement element in root.Element("packageSourceMapping")?.Elements() ?? [])
            {
                if (element.Name.LocalName == "clear")
                {
                    mapping.Clear();
                }
                else if (element.Name.LocalName == "packageSource" && (string?)element.Attribute("key") is { } source)
                {
                    if (!mapping.TryGetValue(source, out List<string>? patterns))
                    {
                        // A packageSource with no pattern still gets an entry here so later files
                        // can add to it; empty lists are dropped when the result is built, so
                        // HasMapping stays false for a section that names feeds but no patterns.
                        mapping[source] = patterns = [];
                    }

                    foreach (string? pattern in element.Elements("package").Select(static p => (string?)p.Attribute("pattern")))
                    {
                        // Patterns are kept once per feed, ignoring case, so the same pattern
                        // repeated across files doesn't appear twice.
                        if (pattern is not null && !patterns.Contains(pattern, StringComparer.OrdinalIgnoreCase))
                        {
                            patterns.Add(pattern);
                        }
                    }
                }
            }

            foreach (XElement element in root.Element("packageSourceCredentials")?.Elements() ?? [])
            {
                // The element names are feed names encoded as XML names, so they're decoded back.
                credentials.Add(XmlConvert.DecodeName(element.Name.LocalName));
            }
        }

        // Back in the order the files were given.
        chain.Reverse();

        return new NuGetSourceSettings(
            configFile,
            description,
            sources.Select(s => new NuGetSource(s.Name, s.Source, !disabled.GetValueOrDefault(s.Name), s.File, credentials.Contains(s.Name))).ToList(),
            mapping.Where(static m => m.Value.Count > 0).ToDictionary(static m => m.Key, static m => (IReadOnlyList<string>)m.Value, StringComparer.OrdinalIgnoreCase))
        { Chain = chain };
    }
}
