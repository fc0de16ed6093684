using NuGet.Common;
using NuGet.Configuration;
using NuGet.Packaging;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

namespace RunThat.Engine;

/// <summary>Searches and inspects packages on the feeds a folder's NuGet.Config settings enable, with their packageSourceMapping applied.</summary>
public static class PackageSearch
{
    /// <summary>Searches every enabled feed for <paramref name="query"/> and merges what they find by package id, keeping the <paramref name="take"/> best. A feed that can't be searched becomes a problem line, and the others still answer.</summary>
    public static PackageSearchResult Search(string query, string folder, bool prerelease, int take) =>
        SearchAsync(query, folder, prerelease, take).GetAwaiter().GetResult();

    private static async Task<PackageSearchResult> SearchAsync(string query, string folder, bool prerelease, int take)
    {
        NuGetSourceSettings settings = NuGetSources.ForFolder(folder);
        List<SearchFeed> feeds = [];
        List<string> problems = [];
        // Per id: the package as the feed with its newest version describes it, every feed it was
        // found on, and the best place any feed ranked it, which orders the merged list.
        Dictionary<string, (SearchPackage Package, NuGetVersion Latest, List<FeedVersion> FoundOn, int Rank)> found = new(StringComparer.OrdinalIgnoreCase);

        foreach (NuGetSource feed in settings.EnabledSources)
        {
            int results = 0, hidden = 0;
            List<string> feedProblems = [];
            try
            {
                // NuGet throws for a feed whose service index lists no search service, and the
                // local feeds always have one; the null check is for any other kind of feed.
                PackageSearchResource resource = await Repository(feed).GetResourceAsync<PackageSearchResource>(CancellationToken.None)
                    ?? throw new InvalidOperationException($"{feed.Source} has no search service.");
                foreach (IPackageSearchMetadata package in await resource.SearchAsync(query, new SearchFilter(prerelease), 0, take, NullLogger.Instance, CancellationToken.None))
                {
                    if (!settings.SourcesFor(package.Identity.Id).Contains(feed.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        hidden++;
                        continue;
                    }

                    // The place this feed ranks the package among those it lists.
                    results++;
                    NuGetVersion version = package.Identity.Version;
                    var listed = new SearchPackage(package.Identity.Id, version.ToNormalizedString(), package.Description, package.Authors, package.Owners,
                        package.DownloadCount, package.ProjectUrl?.ToString(), feed.Name, []);
                    if (!found.TryGetValue(package.Identity.Id, out var entry))
                    {
                        found[package.Identity.Id] = (listed, version, [new FeedVersion(feed.Name, listed.LatestVersion)], results);
                        continue;
                    }

                    entry.FoundOn.Add(new FeedVersion(feed.Name, listed.LatestVersion));
                    found[package.Identity.Id] = version > entry.Latest
                        ? (listed, version, entry.FoundOn, Math.Min(results, entry.Rank))
                        : entry with { Rank = Math.Min(results, entry.Rank) };
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                feedProblems.Add(Reason(e));
            }

            feeds.Add(new SearchFeed(feed.Name, feed.Source, results, hidden, feedProblems));
            problems.AddRange(feedProblems.Select(p => $"{feed.Name}: {p}"));
        }

        if (settings.EnabledSources.Count == 0)
        {
            problems.Add($"No package feed is enabled in {settings.Description}.");
        }

        List<SearchPackage> packages = [.. found.Values
            .OrderBy(static e => e.Rank)
            .Take(take)
            .Select(static e => e.Package with { FoundOn = e.FoundOn })];
        return new PackageSearchResult(1, query, prerelease, settings.ConfigFile, settings.HasMapping, feeds, packages, problems);
    }

    /// <summary>Every version of <paramref name="id"/> on the feeds the mapping allows it from, newest first, and the details of <paramref name="version"/> or, without one, of the newest stable version. An unknown id or version is a problem line, not an exception.</summary>
    public static async Task<PackageInfoResult> InfoAsync(string id, string folder, string? version, CancellationToken cancellationToken = default)
    {
        NuGetSourceSettings settings = NuGetSources.ForFolder(folder);
        IReadOnlyList<string> allowed = settings.SourcesFor(id);
        List<InfoFeed> feeds = [];
        List<string> problems = [];
        // Per version, the feeds that have it in the order the settings list them; the first
        // feed's metadata is the one described.
        SortedDictionary<NuGetVersion, List<(NuGetSource Feed, IPackageSearchMetadata Metadata)>> versions = new(VersionComparer.Default);

        // NoCache keeps the registration pages and packages read here in a temporary folder
        // removed on Dispose, rather than in NuGet's HTTP cache under the user's folder.
        using var cache = new SourceCacheContext { NoCache = true };
        foreach (NuGetSource feed in settings.EnabledSources)
        {
            if (!allowed.Contains(feed.Name, StringComparer.OrdinalIgnoreCase))
            {
                feeds.Add(new InfoFeed(feed.Name, feed.Source, Allowed: false, 0, []));
                continue;
            }

            int count = 0;
            List<string> feedProblems = [];
            try
            {
                PackageMetadataResource resource = await Repository(feed).GetResourceAsync<PackageMetadataResource>(cancellationToken)
                    ?? throw new InvalidOperationException($"{feed.Source} has no package metadata service.");
                foreach (IPackageSearchMetadata metadata in await resource.GetMetadataAsync(id, includePrerelease: true, includeUnlisted: false, cache, NullLogger.Instance, cancellationToken))
                {
                    count++;
                    if (!versions.TryGetValue(metadata.Identity.Version, out var on))
                    {
                        versions[metadata.Identity.Version] = on = [];
                    }
                    on.Add((feed, metadata));
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                feedProblems.Add(Reason(e));
            }

            feeds.Add(new InfoFeed(feed.Name, feed.Source, Allowed: true, count, feedProblems));
            problems.AddRange(feedProblems.Select(p => $"{feed.Name}: {p}"));
        }

        List<InfoVersion> rows = [];
        foreach (var (number, on) in versions.Reverse())
        {
            PackageDeprecation? deprecation = await Deprecation(on[0].Metadata);
            List<PackageVulnerability> vulnerabilities = Vulnerabilities(on[0].Metadata);
            rows.Add(new InfoVersion(number.ToNormalizedString(), number.IsPrerelease, [.. on.Select(static o => o.Feed.Name)], on[0].Metadata.Published,
                on[0].Metadata.DownloadCount, deprecation, vulnerabilities.Count > 0, vulnerabilities));
        }

        NuGetVersion? latestStable = versions.Keys.LastOrDefault(static v => !v.IsPrerelease);
        NuGetVersion? latestPrerelease = versions.Keys.LastOrDefault(static v => v.IsPrerelease);
        NuGetVersion? selected = null;
        if (versions.Count == 0)
        {
            // A feed that couldn't be read has its own problem line, so only those that answered
            // are named here.
            List<string> read = [.. feeds.Where(static f => f.Allowed && f.Problems.Count == 0).Select(static f => f.Name)];
            problems.Add(allowed.Count == 0 ? $"No enabled feed may serve {id}: {settings.Explain(id).Reason}"
                : read.Count == 0 ? $"{id} couldn't be looked up: no feed that may serve it could be read."
                : $"{id} wasn't found on {string.Join(", ", read)}.");
        }
        else if (version is null)
        {
            selected = latestStable ?? latestPrerelease;
        }
        else if (!NuGetVersion.TryParse(version, out NuGetVersion? asked))
        {
            problems.Add($"'{version}' isn't a version number, for example 1.2.3 or 2.0.0-beta.1.");
        }
        else if (!versions.ContainsKey(asked))
        {
            problems.Add($"{id} {version} isn't on any feed; the newest is {versions.Keys.Last().ToNormalizedString()}.");
        }
        else
        {
            selected = asked;
        }

        PackageDetails? details = selected is null ? null : await Details(versions[selected][0].Feed, versions[selected][0].Metadata, cache, problems, cancellationToken);
        // Without a NuGet.Config of the folder's own, the description says where the feeds came from.
        return new PackageInfoResult(1, id, settings.ConfigFile ?? settings.Description, settings.HasMapping,
            latestStable?.ToNormalizedString(), latestPrerelease?.ToNormalizedString(), feeds, rows, details, problems);
    }

    private static async Task<PackageDetails> Details(NuGetSource feed, IPackageSearchMetadata metadata, SourceCacheContext cache, List<string> problems, CancellationToken cancellationToken)
    {
        List<PackageVulnerability> vulnerabilities = Vulnerabilities(metadata);
        PackageDeprecation? deprecation = await Deprecation(metadata);
        string version = metadata.Identity.Version.ToNormalizedString();
        if (!string.IsNullOrEmpty(metadata.Description))
        {
            return new PackageDetails(version, feed.Name, DetailsAvailable: true, metadata.Description, metadata.Authors, metadata.Owners, metadata.ProjectUrl?.ToString(),
                License(metadata.LicenseMetadata, metadata.LicenseUrl?.ToString()), metadata.Tags, metadata.Published, metadata.DownloadCount, deprecation,
                vulnerabilities.Count > 0, vulnerabilities, Groups(metadata.DependencySets));
        }

        // Every nuspec has a description, so metadata without one comes from a feed that lists
        // versions only (a registration of bare catalog entries): the details are read from the
        // package's own nuspec instead.
        NuspecReader? nuspec = null;
        try
        {
            using var nupkg = new MemoryStream();
            if (await Repository(feed).GetResourceAsync<FindPackageByIdResource>(cancellationToken) is { } byId
                && await byId.CopyNupkgToStreamAsync(metadata.Identity.Id, metadata.Identity.Version, nupkg, cache, NullLogger.Instance, cancellationToken))
            {
                using var reader = new PackageArchiveReader(nupkg);
                nuspec = reader.NuspecReader;
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            problems.Add($"{feed.Name}: the details of {metadata.Identity.Id} {version} couldn't be read: {e.Message}");
        }

        return new PackageDetails(version, feed.Name, DetailsAvailable: nuspec is not null, Text(nuspec?.GetDescription()), Text(nuspec?.GetAuthors()), Text(nuspec?.GetOwners()),
            Text(nuspec?.GetProjectUrl()), nuspec is null ? null : License(nuspec.GetLicenseMetadata(), Text(nuspec.GetLicenseUrl())), Text(nuspec?.GetTags()),
            metadata.Published, metadata.DownloadCount, deprecation, vulnerabilities.Count > 0, vulnerabilities, nuspec is null ? [] : Groups(nuspec.GetDependencyGroups()));
    }

    private static PackageLicense? License(LicenseMetadata? metadata, string? url)
    {
        string? expression = metadata?.Type == LicenseType.Expression ? metadata.License : null;
        return expression is null && url is null ? null : new PackageLicense(expression, url);
    }

    private static List<DependencyGroup> Groups(IEnumerable<PackageDependencyGroup> groups) =>
        [.. groups.Select(static g => new DependencyGroup(g.TargetFramework.GetShortFolderName(),
            [.. g.Packages.Select(static p => new PackageDependency(p.Id, Range(p.VersionRange)))]))];

    private static string? Text(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private static async Task<PackageDeprecation?> Deprecation(IPackageSearchMetadata metadata) =>
        await metadata.GetDeprecationMetadataAsync() is { } deprecation
            ? new PackageDeprecation(deprecation.Message, [.. deprecation.Reasons ?? []],
                deprecation.AlternatePackage is { PackageId: { } alternate } ? new PackageDependency(alternate, Range(deprecation.AlternatePackage.Range)) : null)
            : null;

    private static List<PackageVulnerability> Vulnerabilities(IPackageSearchMetadata metadata) =>
        [.. (metadata.Vulnerabilities ?? []).Select(static v => new PackageVulnerability(v.Severity switch
        {
            0 => "low",
            1 => "moderate",
            2 => "high",
            3 => "critical",
            _ => null,
        }, v.AdvisoryUrl.ToString()))];

    private static string Range(VersionRange? range) => range is null ? "" : range.OriginalString ?? range.ToNormalizedString();

    /// <summary>The feed as NuGet's client reads it.</summary>
    private static SourceRepository Repository(NuGetSource feed) =>
        NuGet.Protocol.Core.Types.Repository.Factory.GetCoreV3(new PackageSource(feed.Location, feed.Name));

    private static string Reason(Exception e)
    {
        // NuGet's own message ("Unable to load the service index for source ...") carries the
        // cause in its inner exceptions; the innermost says what actually went wrong.
        Exception inner = e;
        while (inner.InnerException is not null)
        {
            inner = inner.InnerException;
        }

        return inner == e ? e.Message : $"{e.Message.TrimEnd('.')} ({inner.Message.TrimEnd('.')}).";
    }
}
