/*
 * Checks package search and package info against a throwaway folder feed built from hand-written
 * .nupkg files. Feed writes four packages under two ids, plus a nuget.config that clears inherited
 * feeds, so results depend only on these packages and on any feed or mapping a test adds. Search
 * and InfoAsync read the nuget.config in the folder they are given. Their results carry packages
 * or versions, per-feed details and problem lines, which PackageSearchText renders as text.
 */
using System.IO.Compression;
using RunThat.Engine;

namespace RunThat.Tests.Engine;

/// <summary>
/// xUnit runs the tests of one collection one after another; this class shares the Environment
/// collection because one of its tests changes process environment variables.
/// </summary>
[Collection("Environment")]
public class PackageSearchTests
{
    /// <summary>A folder feed of four small packages beside a nuget.config that clears every other feed and adds it, plus <paramref name="more"/> inside the configuration.</summary>
    private static TestFolder Feed(string more = "", string extraFeed = "")
    {
        // The folder is returned undisposed; each caller owns it and disposes it with using.
        var folder = new TestFolder();
        Package(folder, "Acme.Json", "1.0.0", "Reads json the slow way.");
        // Only 2.0.0 declares a dependency, in a net8.0 group, which Info reads back when that
        // version is selected.
        Package(folder, "Acme.Json", "2.0.0", "Reads json quickly.", """<group targetFramework="net8.0"><dependency id="Acme.Text" version="1.0.0" /></group>""");
        // The prerelease is the highest Acme.Json version, so stable and prerelease answers
        // differ.
        Package(folder, "Acme.Json", "3.0.0-beta.1", "Reads json quicker, soon.");
        Package(folder, "Acme.Text", "1.0.0", "Text helpers for json and more.");
        folder.Write("nuget.config", $"""
            <configuration>
              <packageSources><clear /><add key="local" value="feed" />{extraFeed}</packageSources>
              {more}
            </configuration>
            """);
        return folder;
    }

    /// <summary>
    /// Writes a minimal .nupkg: a zip holding only the nuspec, named by lowercase id and version,
    /// in the feed folder.
    /// </summary>
    private static void Package(TestFolder folder, string id, string version, string description, string dependencies = "")
    {
        string path = Path.Combine(folder.Path, "feed", $"{id}.{version}.nupkg".ToLowerInvariant());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The using declarations dispose in reverse order, so the nuspec writer flushes into its
        // entry before the zip is closed.
        using var nuspec = new StreamWriter(zip.CreateEntry(id + ".nuspec").Open());
        nuspec.Write($"""
            <?xml version="1.0" encoding="utf-8"?>
            <package xmlns="http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd">
              <metadata>
                <id>{id}</id><version>{version}</version><authors>Acme</authors><description>{description}</description>
                <dependencies>{dependencies}</dependencies>
              </metadata>
            </package>
            """);
    }

    [Fact]
    public void Search_finds_by_word_and_keeps_to_take_and_prerelease()
    {
        using var folder = Feed();

        // json matches Acme.Json and also Acme.Text, whose description mentions json; take 1 with
        // prerelease keeps only Acme.Json at 3.0.0-beta.1.
        var stable = PackageSearch.Search("json", folder.Path, prerelease: false, take: 20);
        var one = PackageSearch.Search("json", folder.Path, prerelease: true, take: 1);

        Assert.Empty(stable.Problems);
        Assert.Equal(["Acme.Json", "Acme.Text"], stable.Packages.Select(p => p.Id).Order());
        // Without prerelease the latest Acme.Json is 2.0.0, skipping 3.0.0-beta.1.
        Assert.Equal("2.0.0", stable.Packages.Single(p => p.Id == "Acme.Json").LatestVersion);
        Assert.Equal("local", stable.Packages[0].FoundOn.Single().Source);
        var only = Assert.Single(one.Packages);
        Assert.Equal(("Acme.Json", "3.0.0-beta.1"), (only.Id, only.LatestVersion));
        Assert.Contains("Acme.Json 2.0.0  [local 2.0.0]", PackageSearchText.Search(stable));
    }

    [Fact]
    public async Task A_mapping_hides_a_package_from_a_feed_it_doesnt_allow()
    {
        // The mapping allows only Acme.Json on the local feed, so Acme.Text is hidden from both
        // search and info.
        using var folder = Feed("""<packageSourceMapping><packageSource key="local"><package pattern="Acme.Json" /></packageSource></packageSourceMapping>""");

        var found = PackageSearch.Search("json", folder.Path, prerelease: false, take: 20);
        var info = await PackageSearch.InfoAsync("Acme.Text", folder.Path, null);

        Assert.Equal("Acme.Json", Assert.Single(found.Packages).Id);
        // Hidden counts the one hidden match, Acme.Text; Info still lists the feed but marks it
        // not allowed, finds no versions, and reports one problem.
        Assert.Equal(1, found.Feeds.Single().Hidden);
        Assert.False(info.Feeds.Single().Allowed);
        Assert.Empty(info.Versions);
        Assert.Null(info.Selected);
        Assert.Single(info.Problems);
    }

    [Fact]
    public async Task Info_lists_versions_newest_first_with_the_selected_versions_dependencies()
    {
        using var folder = Feed();

        var newest = await PackageSearch.InfoAsync("Acme.Json", folder.Path, null);
        // Lookups ignore id case. A requested version that exists is selected; one that doesn't
        // leaves Selected null, with a problem naming it.
        var asked = await PackageSearch.InfoAsync("acme.json", folder.Path, "1.0.0");
        var missing = await PackageSearch.InfoAsync("Acme.Json", folder.Path, "9.9.9");
        var unknown = await PackageSearch.InfoAsync("Acme.Nothing", folder.Path, null);

        // Newest first puts the prerelease ahead of 2.0.0; with no version asked, the selected
        // version is the one whose single net8.0 group lists Acme.Text.
        Assert.Equal(["3.0.0-beta.1", "2.0.0", "1.0.0"], newest.Versions.Select(v => v.Version));
        Assert.True(newest.Versions[0].Prerelease);
        Assert.Equal(("2.0.0", "3.0.0-beta.1"), (newest.LatestStable, newest.LatestPrerelease));
        var group = Assert.Single(newest.Selected!.DependencyGroups);
        Assert.Equal("net8.0", group.TargetFramework);
        Assert.Equal("Acme.Text", Assert.Single(group.Dependencies).Id);
        Assert.Contains("net8.0: Acme.Text", PackageSearchText.Info(newest));
        Assert.Equal("1.0.0", asked.Selected!.Version);
        Assert.Empty(asked.Selected.DependencyGroups);
        Assert.Null(missing.Selected);
        Assert.Contains("9.9.9", Assert.Single(missing.Problems));
        Assert.Empty(unknown.Versions);
        Assert.Contains("Acme.Nothing", Assert.Single(unknown.Problems));
    }

    [Fact]
    public async Task An_unreachable_feed_is_a_problem_line_while_the_folder_feed_answers()
    {
        // The down feed sits beside the folder feed, at a local address the test expects to fail.
        using var folder = Feed(extraFeed: """<add key="down" value="http://127.0.0.1:9/v3/index.json" />""");
        // NuGet tries a refused connection six times a second apart unless told otherwise.
        string? tries = Environment.GetEnvironmentVariable("NUGET_ENHANCED_MAX_NETWORK_TRY_COUNT");
        string? delay = Environment.GetEnvironmentVariable("NUGET_ENHANCED_NETWORK_RETRY_DELAY_MILLISECONDS");
        Environment.SetEnvironmentVariable("NUGET_ENHANCED_MAX_NETWORK_TRY_COUNT", "1");
        Environment.SetEnvironmentVariable("NUGET_ENHANCED_NETWORK_RETRY_DELAY_MILLISECONDS", "0");
        PackageSearchResult found;
        PackageInfoResult info;
        try
        {
            found = PackageSearch.Search("json", folder.Path, prerelease: false, take: 20);
            info = await PackageSearch.InfoAsync("Acme.Json", folder.Path, null);
        }
        finally
        {
            Environment.SetEnvironmentVariable("NUGET_ENHANCED_MAX_NETWORK_TRY_COUNT", tries);
            Environment.SetEnvironmentVariable("NUGET_ENHANCED_NETWORK_RETRY_DELAY_MILLISECONDS", delay);
        }

        // Both packages still come from the folder feed; the failure shows as one problem line
        // prefixed with the feed name, in the overall list and on that feed's entry.
        Assert.Equal(2, found.Packages.Count);
        Assert.StartsWith("down: ", Assert.Single(found.Problems));
        Assert.Single(found.Feeds.Single(f => f.Name == "down").Problems);
        Assert.Equal("2.0.0", info.Selected!.Version);
        Assert.StartsWith("down: ", Assert.Single(info.Problems));
        // The rendered info text carries the same problem line after "problem:".
        Assert.Contains("problem: down: ", PackageSearchText.Info(info));
    }
}
