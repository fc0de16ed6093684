/*
 * Exercises the engine's view and editing of NuGet feed settings as seen from a script. The tests
 * read the nearest nuget.config; add, map, remove and test feeds; and toggle a clear at the top of
 * the feed list. EngineWith points the engine's user and machine NuGet locations into the test
 * folder, so each test sees only the configs it writes there. Each edit returns the files changed,
 * notes and a fresh sources report, which the tests compare with the config on disk.
 */
using RunThat.Engine;

namespace RunThat.Tests.Engine;

public class SourcesTests
{
    /// <summary>An engine over the folder whose NuGet settings are the folder's own: a user config (written only when given) and an empty machine folder.</summary>
    private static ScriptEngine EngineWith(TestFolder folder, string? userConfig = null)
    {
        // The user config path is set even when nothing is written there, and the machine folder
        // is never created.
        string user = System.IO.Path.Combine(folder.Path, "nuget-user", "NuGet.Config");
        if (userConfig is not null) folder.Write("nuget-user/NuGet.Config", userConfig);
        return new ScriptEngine(new StringWriter())
        {
            Workspace = new Workspace(folder.Home) { NuGet = new NuGetLocations(user, System.IO.Path.Combine(folder.Path, "nuget-machine")) },
        };
    }

    [Fact]
    public void The_report_shows_the_nearest_configs_feeds_mapping_and_each_packages_feeds()
    {
        using var folder = new TestFolder();
        string config = folder.Write("nuget.config", """
            <configuration>
              <packageSources>
                <add key="nuget.org" value="https://api.nuget.org/v3/index.json" />
                <add key="corp" value="feeds/corp" />
              </packageSources>
              <packageSourceMapping>
                <packageSource key="nuget.org"><package pattern="Newtonsoft.*" /></packageSource>
                <packageSource key="corp"><package pattern="Contoso.*" /></packageSource>
              </packageSourceMapping>
              <packageSourceCredentials><corp><add key="Username" value="u" /></corp></packageSourceCredentials>
            </configuration>
            """);
        string script = folder.Write("scripts/a.cs", "#:package Newtonsoft.Json@13.0.3\n#:package Contoso.Lib@1.0.0\n#:package Other@2.0.0\nConsole.WriteLine();\n");
        var engine = EngineWith(folder);

        // The report resolves each package against the mapping: Newtonsoft.Json matches
        // Newtonsoft.* on nuget.org, Contoso.Lib matches Contoso.* on corp, and Other matches no
        // pattern, so it has no feed.
        var report = engine.ReadSources(script);

        Assert.Equal(config, report.ConfigFile);
        Assert.Equal(["nuget.org", "corp"], report.Feeds.Select(f => f.Name));
        // corp has an entry under packageSourceCredentials, so it is marked as having credentials
        // and as defined in this config.
        Assert.True(report.Feeds[1].Credentials);
        Assert.Equal(config, report.Feeds[1].DefinedIn);
        Assert.Equal(["Contoso.*"], report.Mapping["corp"]);
        Assert.Equal(new EditTarget(config, true), report.EditTarget);
        Assert.False(report.Locked);
        Assert.Null(report.Warning);
        Assert.Equal(["corp"], report.Packages.Single(p => p.Id == "Contoso.Lib").Sources);
        Assert.Equal("Newtonsoft.*", report.Packages.Single(p => p.Id == "Newtonsoft.Json").Pattern);
        Assert.Empty(report.Packages.Single(p => p.Id == "Other").Sources);

        var text = new StringWriter();
        // The text report returns 1 for this script, where Other has no feed, and prints a line
        // for each mapping and package.
        Assert.Equal(1, engine.Sources(script, text));
        Assert.Contains("corp: Contoso.*", text.ToString());
        Assert.Contains("Contoso.Lib 1.0.0: corp (pattern \"Contoso.*\")", text.ToString());
        Assert.Contains("Other 2.0.0: no feed.", text.ToString());
    }

    [Fact]
    public void Add_then_map_then_which_gives_the_mapped_feed_and_remove_takes_its_patterns()
    {
        using var folder = new TestFolder();
        string script = folder.Write("a.cs", "#:package Humanizer.Core@3.0.10\nConsole.WriteLine();\n");
        var engine = EngineWith(folder);
        string config = System.IO.Path.Combine(folder.Path, "nuget.config");

        // No nuget.config exists yet, so adding a feed writes one beside the script; a note
        // mentions nuget.org, which stays listed first.
        var added = engine.AddSource(script, "local", "packages");

        Assert.Equal([config], added.Changed);
        Assert.Contains("nuget.org", added.Notes[0]);
        Assert.Equal(["nuget.org", "local"], added.Sources.Feeds.Select(f => f.Name));
        Assert.Contains("value=\"packages\"", File.ReadAllText(config));
        // Feed names clash regardless of case, so LOCAL is refused.
        Assert.Throws<RunThatException>(() => engine.AddSource(script, "LOCAL", "other"));

        // Once a mapping exists, a package matching no pattern has no feed, which is why the notes
        // name Humanizer.Core.
        var mapped = engine.MapPackage(script, "Contoso.*", "local");
        Assert.Contains(mapped.Notes, n => n.StartsWith("Humanizer.Core has no feed now"));

        var which = engine.WhichSource(script, "Contoso.Lib");
        Assert.Equal(["local"], which.Feeds);
        Assert.Equal("Contoso.*", which.Rule);

        // Removing the feed also drops its Contoso.* pattern, leaving the mapping empty and no
        // mention of local in the file.
        var removed = engine.RemoveSource(script, "local");
        Assert.Equal(["nuget.org"], removed.Sources.Feeds.Select(f => f.Name));
        Assert.Empty(removed.Sources.Mapping);
        Assert.DoesNotContain("local", File.ReadAllText(config));
    }

    [Fact]
    public void Removing_a_feed_defined_only_in_the_user_config_is_refused_and_writes_nothing()
    {
        using var folder = new TestFolder();
        string script = folder.Write("a.cs", "Console.WriteLine();\n");
        var engine = EngineWith(folder, """
            <configuration><packageSources><add key="corp" value="https://corp.invalid/v3/index.json" /></packageSources></configuration>
            """);

        // corp lives only in the user config, so removal is refused with commands to disable it
        // for the script or act on the user config, and no nuget.config is created.
        var error = Assert.Throws<RunThatException>(() => engine.RemoveSource(script, "corp"));

        Assert.Contains("runthat sources disable corp --script a.cs", error.Message);
        Assert.Contains("--user", error.Message);
        Assert.False(File.Exists(System.IO.Path.Combine(folder.Path, "nuget.config")));
        // An unknown feed name is refused as well.
        Assert.Throws<RunThatException>(() => engine.RemoveSource(script, "nowhere"));
    }

    [Fact]
    public void Clear_above_puts_a_clear_at_the_top_once_and_takes_it_away()
    {
        using var folder = new TestFolder();
        string config = folder.Write("nuget.config", """<configuration><packageSources><add key="local" value="packages" /></packageSources></configuration>""");
        string script = folder.Write("a.cs", "Console.WriteLine();\n");
        var engine = EngineWith(folder);

        // The clear goes first inside packageSources, and the report then shows only local and
        // flags ClearsAbove.
        var on = engine.ClearAbove(script, on: true);
        Assert.True(on.Sources.ClearsAbove);
        Assert.Equal("clear", System.Xml.Linq.XDocument.Load(config).Root!.Element("packageSources")!.Elements().First().Name.LocalName);
        Assert.Equal(["local"], on.Sources.Feeds.Select(f => f.Name));

        // Turning it on a second time leaves the file as it is, so nothing is reported changed.
        Assert.Empty(engine.ClearAbove(script, on: true).Changed);

        var off = engine.ClearAbove(script, on: false);
        Assert.False(off.Sources.ClearsAbove);
        Assert.DoesNotContain("<clear", File.ReadAllText(config));
    }

    [Fact]
    public async Task Testing_a_folder_feed_says_ok_when_it_exists_and_FAIL_when_it_is_missing()
    {
        using var folder = new TestFolder();
        folder.Write("scripts/nuget.config", """
            <configuration><packageSources><add key="local" value="../packages" /><add key="gone" value="missing" /></packageSources></configuration>
            """);
        // An empty .nupkg is enough to give the packages folder something on disk.
        folder.Write("packages/x.nupkg", "");
        string script = folder.Write("scripts/a.cs", "Console.WriteLine();\n");
        var engine = EngineWith(folder);

        // Folder feed values resolve against the config's folder: ../packages from scripts finds
        // the packages folder, and missing becomes scripts/missing, which the failure message
        // names.
        var ok = await engine.TestSourceAsync(script, "local");
        var missing = await engine.TestSourceAsync(script, "gone");

        Assert.True(ok.Ok);
        Assert.Equal("local", ok.Name);
        Assert.False(missing.Ok);
        Assert.Contains(System.IO.Path.Combine(folder.Path, "scripts", "missing"), missing.Message);
    }
}
