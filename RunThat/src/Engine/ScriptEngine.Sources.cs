using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace RunThat.Engine;

public sealed partial class ScriptEngine
{
    private static readonly HttpClient FeedProbe = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The feeds a script restores from: where each is defined, the mapping, and each of its packages with the feeds it may come from.</summary>
    public SourcesReport ReadSources(string script)
    {
        var parsed = ScriptParser.ParseFile(script);
        var settings = NuGetSources.For(parsed.Path, Workspace.NuGet);
        string target = EditTargetFor(parsed.Path);
        bool exists = File.Exists(target);
        return new SourcesReport(1, parsed.Path, settings.ConfigFile, settings.Description,
            [.. settings.Sources.Select(static s => new SourceFeed(s.Name, s.Source, s.Enabled, s.File ?? "NuGet's default settings", s.HasCredentials))],
            settings.Mapping,
            File.Exists(ProjectGenerator.LockFilePathFor(parsed.Path)),
            [.. parsed.Packages.Select(p =>
            {
                var (sources, pattern, reason) = settings.Explain(p.Id);
                return new PackageFeeds(p.Id, p.Version, sources, pattern, reason);
            })],
            settings.Warning(),
            settings.Chain,
            new EditTarget(target, exists),
            exists && NuGetSources.Load(target).Element("packageSources")?.Elements("clear").Any() == true);
    }

    /// <summary>Writes <see cref="ReadSources"/> as text for a person; returns 1 when a package has no feed it can come from, else 0.</summary>
    public int Sources(string script, TextWriter writer)
    {
        var report = ReadSources(script);
        writer.WriteLine($"{Path.GetFileName(report.Script)} restores from {report.ConfigDescription}{(report.ConfigFile is { } file ? $" ({file})" : "")}.");
        writer.WriteLine("Feeds:");
        if (report.Feeds.Count == 0) writer.WriteLine("  none");
        foreach (var feed in report.Feeds)
        {
            writer.WriteLine($"  {feed.Name}  {feed.Url}{(feed.Enabled ? "" : "  (disabled)")}{(feed.Credentials ? "  (credentials)" : "")}  from {feed.DefinedIn}");
        }

        writer.WriteLine(report.Mapping.Count == 0 ? "Mapping: none, so any enabled feed may serve any package." : "Mapping:");
        foreach (var (feed, patterns) in report.Mapping)
        {
            writer.WriteLine($"  {feed}: {string.Join(", ", patterns)}");
        }

        if (report.Packages.Count > 0) writer.WriteLine("Packages:");
        foreach (var package in report.Packages)
        {
            writer.WriteLine(package.Sources.Count == 0
                ? $"  {package.Id} {package.Version}: no feed. {package.Reason}"
                : $"  {package.Id} {package.Version}: {string.Join(", ", package.Sources)}{(package.Pattern is { } pattern ? $" (pattern \"{pattern}\")" : "")}");
        }

        if (report.Warning is { } warning) writer.WriteLine("warning: " + warning);
        return report.Packages.All(static p => p.Sources.Count > 0) ? 0 : 1;
    }

    /// <summary>The nuget.config a change for <paramref name="script"/> writes: the nearest one at or above its folder, else a new <c>nuget.config</c> beside it.</summary>
    public static string EditTargetFor(string script) =>
        Workspace.FindNuGetConfig(script) ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(script))!, "nuget.config");

    /// <summary>Adds a feed to the edit target (or the user NuGet.Config with <paramref name="user"/>). A name already used is refused; a relative folder is written as given, so it stays relative to the config; credentials are never written.</summary>
    public SourcesChangeResult AddSource(string script, string name, string urlOrFolder, bool user = false)
    {
        var parsed = ScriptParser.ParseFile(script);
        if (Uri.TryCreate(urlOrFolder, UriKind.Absolute, out var uri) && uri.UserInfo.Length > 0)
        {
            throw new RunThatException($"{name}'s URL carries credentials, and runthat never writes credentials. Add the feed without them and save them with `dotnet nuget update source {name} --username ... --password ...`.");
        }

        var edit = OpenEdit(parsed.Path, user);
        var sources = Section(edit.Root, "packageSources");
        if (Adds(sources, name).FirstOrDefault() is { } used)
        {
            throw new RunThatException($"{edit.Path} already has a feed named {name} ({(string?)used.Attribute("value")}). Pick another name, or remove that one first with `runthat sources remove {name}{(user ? " --user" : "")} --script {Path.GetFileName(parsed.Path)}`.");
        }

        sources.Add(new XElement("add", new XAttribute("key", name), new XAttribute("value", urlOrFolder)));
        List<string> notes = [];
        if (edit.Root.Element("packageSourceMapping")?.Descendants("package").Any() == true)
        {
            notes.Add($"packageSourceMapping is on, so no package comes from {name} until one is mapped to it, for example with `runthat sources map <pattern> {name} --script {Path.GetFileName(parsed.Path)}`.");
        }

        return Save(parsed, edit, $"Added feed {name} ({urlOrFolder}) to {edit.Path}.", notes, user);
    }

    /// <summary>Removes a feed from the edit target (or the user NuGet.Config with <paramref name="user"/>), with its packageSourceMapping patterns, its disabled entry and its credentials in that file. A feed defined in another file is refused, saying how to disable it instead.</summary>
    public SourcesChangeResult RemoveSource(string script, string name, bool user = false)
    {
        var parsed = ScriptParser.ParseFile(script);
        string file = Path.GetFileName(parsed.Path);
        string path = user ? Workspace.NuGet.UserConfig : EditTargetFor(parsed.Path);
        var root = File.Exists(path) ? NuGetSources.Load(path) : null;
        var adds = root is null ? [] : Adds(Section(root, "packageSources"), name).ToList();
        if (adds.Count == 0)
        {
            // Not in the file a change writes: say where it is, if anywhere, and how to turn it off.
            if (user || NuGetSources.For(parsed.Path, Workspace.NuGet).Find(name) is not { } feed)
            {
                throw new RunThatException($"There's no feed named {name} in {path}.");
            }

            bool userFeed = string.Equals(feed.File, Workspace.NuGet.UserConfig, StringComparison.OrdinalIgnoreCase);
            throw new RunThatException($"{name} is defined in {feed.File ?? "NuGet's default settings"}, not in {path}, so it isn't removed here. " +
                $"Turn it off for {file} with `runthat sources disable {name} --script {file}`" +
                (userFeed ? $", or remove it from your user NuGet.Config with `runthat sources remove {name} --user --script {file}`." : "."));
        }

        adds.ForEach(static a => a.Remove());
        Adds(root!.Element("disabledPackageSources"), name).Remove();
        root.Element("packageSourceMapping")?.Elements("packageSource").Where(s => Named(s, name)).Remove();
        root.Element("packageSourceCredentials")?.Elements().Where(c => string.Equals(XmlConvert.DecodeName(c.Name.LocalName), name, StringComparison.OrdinalIgnoreCase)).Remove();
        return Save(parsed, new ConfigEdit(path, root, null), $"Removed feed {name} from {path}.", [], user);
    }

    /// <summary>Enables or disables a feed for the script, through disabledPackageSources in the edit target.</summary>
    public SourcesChangeResult SetSourceEnabled(string script, string name, bool enabled)
    {
        var parsed = ScriptParser.ParseFile(script);
        var feed = KnownFeed(parsed.Path, name);
        string state = enabled ? "enabled" : "disabled";
        if (feed.Enabled == enabled)
        {
            return Unchanged(parsed, $"{feed.Name} is already {state} for {Path.GetFileName(parsed.Path)}.");
        }

        var edit = OpenEdit(parsed.Path, user: false);
        var disabled = Section(edit.Root, "disabledPackageSources");
        Adds(disabled, name).Remove();
        if (!enabled) disabled.Add(new XElement("add", new XAttribute("key", feed.Name), new XAttribute("value", "true")));
        return Save(parsed, edit, $"{feed.Name} is {state} in {edit.Path}.", [], user: false);
    }

    /// <summary>Maps a pattern (an exact id, <c>Prefix.*</c> or <c>*</c>) to a feed in the edit target's packageSourceMapping.</summary>
    public SourcesChangeResult MapPackage(string script, string pattern, string feed)
    {
        var parsed = ScriptParser.ParseFile(script);
        var known = KnownFeed(parsed.Path, feed);
        var edit = OpenEdit(parsed.Path, user: false);
        var mapping = Section(edit.Root, "packageSourceMapping");
        bool wasOn = mapping.Descendants("package").Any();
        var source = mapping.Elements("packageSource").FirstOrDefault(s => Named(s, known.Name));
        if (source?.Elements("package").Any(p => string.Equals((string?)p.Attribute("pattern"), pattern, StringComparison.OrdinalIgnoreCase)) == true)
        {
            return Unchanged(parsed, $"\"{pattern}\" is already mapped to {known.Name} in {edit.Path}.");
        }

        if (source is null) mapping.Add(source = new XElement("packageSource", new XAttribute("key", known.Name)));
        source.Add(new XElement("package", new XAttribute("pattern", pattern)));
        List<string> notes = wasOn ? [] : ["packageSourceMapping is on now: a package that no pattern matches can't be restored from any feed."];
        return Save(parsed, edit, $"Mapped \"{pattern}\" to {known.Name} in {edit.Path}.", notes, user: false);
    }

    /// <summary>Removes a packageSourceMapping pattern from one feed, or from every feed without <paramref name="feed"/>; with no pattern left, mapping is off.</summary>
    public SourcesChangeResult UnmapPackage(string script, string pattern, string? feed = null)
    {
        var parsed = ScriptParser.ParseFile(script);
        var edit = OpenEdit(parsed.Path, user: false);
        var mapping = edit.Root.Element("packageSourceMapping");
        var sources = mapping?.Elements("packageSource").Where(s => feed is null || Named(s, feed)).ToList() ?? [];
        var patterns = sources.SelectMany(static s => s.Elements("package"))
            .Where(p => string.Equals((string?)p.Attribute("pattern"), pattern, StringComparison.OrdinalIgnoreCase)).ToList();
        if (patterns.Count == 0)
        {
            throw new RunThatException($"There's no packageSourceMapping pattern \"{pattern}\"{(feed is null ? "" : " for " + feed)} in {edit.Path}.");
        }

        var from = patterns.Select(static p => (string)p.Parent!.Attribute("key")!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        patterns.ForEach(static p => p.Remove());
        sources.Where(static s => !s.Elements("package").Any()).Remove();
        string message = $"Unmapped \"{pattern}\" from {string.Join(", ", from)} in {edit.Path}.";
        if (!mapping!.Descendants("package").Any())
        {
            mapping.Remove();
            message += " No pattern is left, so packageSourceMapping is off: NuGet tries every enabled feed for every package.";
        }

        return Save(parsed, edit, message, [], user: false);
    }

    /// <summary>Puts a <c>&lt;clear /&gt;</c> at the top of the edit target's packageSources, so the feeds of the configs above it don't apply, or removes it.</summary>
    public SourcesChangeResult ClearAbove(string script, bool on)
    {
        var parsed = ScriptParser.ParseFile(script);
        var edit = OpenEdit(parsed.Path, user: false);
        var sources = Section(edit.Root, "packageSources");
        var clears = sources.Elements("clear").ToList();
        if (on == clears.Count > 0)
        {
            return Unchanged(parsed, $"{edit.Path} {(on ? "already clears" : "doesn't clear")} the feeds above it.");
        }

        if (on) sources.AddFirst(new XElement("clear"));
        else clears.ForEach(static c => c.Remove());
        return Save(parsed, edit, on
            ? $"{edit.Path} now clears the feeds above it: only the feeds it adds itself apply."
            : $"{edit.Path} no longer clears the feeds above it: the user's and machine's feeds apply again before its own.", [], user: false);
    }

    /// <summary>Which of the script's feeds <paramref name="id"/> may be restored from, with the packageSourceMapping pattern that decided it.</summary>
    public SourceWhichResult WhichSource(string script, string id)
    {
        var parsed = ScriptParser.ParseFile(script);
        var (sources, pattern, reason) = NuGetSources.For(parsed.Path, Workspace.NuGet).Explain(id);
        return new SourceWhichResult(1, id, sources, pattern, reason);
    }

    /// <summary>Whether a feed (by its name for the script, or a bare URL or folder) can be reached: a folder feed exists, an http(s) feed answers its service index.</summary>
    public async Task<SourceTestResult> TestSourceAsync(string script, string nameOrUrl)
    {
        var parsed = ScriptParser.ParseFile(script);
        var feed = NuGetSources.For(parsed.Path, Workspace.NuGet).Find(nameOrUrl);
        string url = feed?.Source ?? nameOrUrl;
        string off = feed is { Enabled: false } ? $" ({feed.Name} is disabled for {Path.GetFileName(parsed.Path)})" : "";
        if (!IsHttp(url))
        {
            // A feed's relative folder is relative to the config that adds it; a bare one to here.
            string folder = Path.GetFullPath(feed?.Location ?? url);
            return Directory.Exists(folder)
                ? new SourceTestResult(1, true, feed?.Name, url, $"the folder {folder} exists{off}")
                : new SourceTestResult(1, false, feed?.Name, url, feed is null && !nameOrUrl.Contains('/') && !nameOrUrl.Contains('\\')
                    ? $"there's no feed named {nameOrUrl} for {Path.GetFileName(parsed.Path)}, and no folder {folder}"
                    : $"the folder {folder} doesn't exist{off}");
        }

        try
        {
            using var response = await FeedProbe.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return new SourceTestResult(1, false, feed?.Name, url, $"it answered HTTP {(int)response.StatusCode} {response.ReasonPhrase}" +
                    (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden ? ": it needs credentials, which this test doesn't send" : ""));
            }

            using var index = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return index.RootElement.ValueKind == JsonValueKind.Object && index.RootElement.TryGetProperty("resources", out var resources) && resources.ValueKind == JsonValueKind.Array
                ? new SourceTestResult(1, true, feed?.Name, url, $"it answers its service index ({resources.GetArrayLength()} resources){off}")
                : new SourceTestResult(1, false, feed?.Name, url, "it answered, but not with a NuGet v3 service index");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new SourceTestResult(1, false, feed?.Name, url, e is TaskCanceledException ? "it didn't answer within 30 seconds" : e.Message);
        }
    }

    /// <summary>A config being changed: the file it's saved to, its root, and for a new one a note saying what it starts with.</summary>
    private sealed record ConfigEdit(string Path, XElement Root, string? Created);

    /// <summary>
    /// The edit target (or the user NuGet.Config) to change. A new one starts with what the script restores with now, feeds,
    /// disabled entries and mapping, since the nearest config replaces the user's and machine's settings: a new user
    /// NuGet.Config starts with nuget.org, the default it replaces.
    /// </summary>
    private ConfigEdit OpenEdit(string script, bool user)
    {
        string path = user ? Workspace.NuGet.UserConfig : EditTargetFor(script);
        if (File.Exists(path)) return new ConfigEdit(path, NuGetSources.Load(path), null);

        var settings = user
            ? new NuGetSourceSettings(null, "", [new NuGetSource("nuget.org", NuGetSources.NuGetOrg, true, null, false)], new Dictionary<string, IReadOnlyList<string>>())
            : NuGetSources.For(script, Workspace.NuGet);
        var root = new XElement("configuration", new XElement("packageSources", settings.Sources.Select(s => new XElement("add",
            new XAttribute("key", s.Name),
            // A folder a file above names relative to itself is written out in full, so it names the same folder here.
            new XAttribute("value", s.Location)))));
        if (settings.Sources.Any(static s => !s.Enabled))
        {
            root.Add(new XElement("disabledPackageSources", settings.Sources.Where(static s => !s.Enabled)
                .Select(static s => new XElement("add", new XAttribute("key", s.Name), new XAttribute("value", "true")))));
        }

        if (settings.HasMapping)
        {
            root.Add(new XElement("packageSourceMapping", settings.Mapping.Select(static m => new XElement("packageSource", new XAttribute("key", m.Key),
                m.Value.Select(static p => new XElement("package", new XAttribute("pattern", p)))))));
        }

        return new ConfigEdit(path, root, user
            ? $"{path} is new; it starts with nuget.org, the default it replaces."
            : $"{path} is new; it starts with the feeds {Path.GetFileName(script)} already used ({string.Join(", ", settings.Sources.Select(static s => s.Name))}), so none of them is dropped.");
    }

    /// <summary>Writes the changed config and reads the script's feeds back, noting a new file, a user config the script doesn't read, and packages left with no feed.</summary>
    private SourcesChangeResult Save(ParsedScript parsed, ConfigEdit edit, string message, List<string> notes, bool user)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(edit.Path)!);
        using (var writer = XmlWriter.Create(edit.Path, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
        {
            new XDocument(new XDeclaration("1.0", "utf-8", null), edit.Root).Save(writer);
        }

        var report = ReadSources(parsed.Path);
        string file = Path.GetFileName(parsed.Path);
        if (edit.Created is { } created) notes.Insert(0, created);

        if (user && report.ConfigFile is { } own)
        {
            notes.Add($"{file} restores with {own}, which doesn't read the user NuGet.Config, so this doesn't change {file}'s feeds.");
        }

        notes.AddRange(report.Packages.Where(static p => p.Sources.Count == 0).Select(static p => $"{p.Id} has no feed now: {p.Reason}"));
        return new SourcesChangeResult(1, [edit.Path], message, notes, report);
    }

    private SourcesChangeResult Unchanged(ParsedScript parsed, string message) =>
        new(1, [], message, [], ReadSources(parsed.Path));

    /// <summary>The feed named <paramref name="name"/> for the script; refused when it has none.</summary>
    private NuGetSource KnownFeed(string script, string name)
    {
        var settings = NuGetSources.For(script, Workspace.NuGet);
        return settings.Find(name) ?? throw new RunThatException($"There's no feed named {name} for {Path.GetFileName(script)}; its feeds are " +
            $"{(settings.Sources.Count == 0 ? "none" : string.Join(", ", settings.Sources.Select(static s => s.Name)))}. Add it with `runthat sources add {name} <url-or-folder> --script {Path.GetFileName(script)}`.");
    }

    private static XElement Section(XElement root, string name)
    {
        if (root.Element(name) is { } section) return section;
        root.Add(section = new XElement(name));
        return section;
    }

    private static IEnumerable<XElement> Adds(XElement? section, string name) =>
        section?.Elements("add").Where(a => Named(a, name)) ?? [];

    private static bool Named(XElement element, string name) =>
        string.Equals((string?)element.Attribute("key"), name, StringComparison.OrdinalIgnoreCase);

    private static bool IsHttp(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
