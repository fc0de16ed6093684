/*
 * Turns package search and package info results into plain text for a terminal. Search writes a
 * count heading (or a nothing-found line), one line per package naming each feed it came from with
 * that feed's latest version, then a status line per feed. Info writes a heading with the latest
 * stable and prerelease versions, one line per version with its marks, the selected version's
 * details when there is one, then a line per feed. Both end by passing their problem list to
 * Problems, and both send free text through Line so it takes a single line.
 */
using System.Text;

namespace RunThat.Engine;

/// <summary>Package search and info results as a person reads them at a terminal: one line a package or version, then the feeds and any problems.</summary>
public static class PackageSearchText
{
    public static string Search(PackageSearchResult result)
    {
        var text = new StringBuilder();
        // The hint about --prerelease appears only on an empty search that left prereleases out.
        // With results, the count picks the plural, so 1 gives "1 package" and 3 gives "3
        // packages".
        text.AppendLine(result.Packages.Count == 0
            ? $"Nothing found for \"{result.Query}\"{(result.Prerelease ? "" : " (stable versions only; --prerelease includes the rest)")}."
            : $"{result.Packages.Count} package{(result.Packages.Count == 1 ? "" : "s")} for \"{result.Query}\"{(result.Prerelease ? ", prerelease included" : "")}:");
        foreach (SearchPackage package in result.Packages)
        {
            // A package with no download total gets no downloads field, not a zero.
            string downloads = package.TotalDownloads is { } count ? $"  {count:N0} downloads" : "";
            string on = string.Join(", ", package.FoundOn.Select(static f => $"{f.Source} {f.LatestVersion}"));
            // TrimEnd drops the trailing spaces left when both the downloads field and the
            // description are empty.
            text.AppendLine($"  {package.Id} {package.LatestVersion}  [{on}]{downloads}  {Line(package.Description)}".TrimEnd());
        }

        foreach (SearchFeed feed in result.Feeds)
        {
            string hidden = feed.Hidden > 0 ? $", {feed.Hidden} hidden by packageSourceMapping" : "";
            // A feed with any problem shows "not searched" instead of its result count. The hidden
            // count is added only when it is above zero.
            text.AppendLine($"feed {feed.Name} ({feed.Url}): {(feed.Problems.Count > 0 ? "not searched" : $"{feed.Results} result{(feed.Results == 1 ? "" : "s")}{hidden}")}");
        }

        Problems(text, result.Problems);
        return text.ToString();
    }

    public static string Info(PackageInfoResult result)
    {
        var text = new StringBuilder();
        text.AppendLine(result.Versions.Count == 0
            ? $"{result.Id}: no versions found."
            : $"{result.Id}: latest stable {result.LatestStable ?? "none"}, latest prerelease {result.LatestPrerelease ?? "none"} ({result.Versions.Count} version{(result.Versions.Count == 1 ? "" : "s")}, newest first)");
        foreach (InfoVersion version in result.Versions)
        {
            List<string> marks = [];
            if (version.Prerelease) marks.Add("prerelease");
            if (version.Deprecation is not null) marks.Add("deprecated");
            if (version.Vulnerable) marks.Add("vulnerable");
            // A publish date in year 1900 or earlier prints no date at all.
            string published = version.Published is { } when && when.Year > 1900 ? $"  {when:yyyy-MM-dd}" : "";
            string marked = marks.Count > 0 ? $"  ({string.Join(", ", marks)})" : "";
            text.AppendLine($"  {version.Version}{published}  [{string.Join(", ", version.Sources)}]{marked}");
        }

        if (result.Selected is { } selected)
        {
            text.AppendLine();
            text.AppendLine($"{result.Id} {selected.Version} from {selected.Source}:");
            // An empty or whitespace-only description prints no line, because Line returns "" for
            // it.
            if (Line(selected.Description) is { Length: > 0 } description) text.AppendLine($"  {description}");
            if (selected.Authors is { Length: > 0 } authors) text.AppendLine($"  authors: {authors}");
            if (selected.License is { } license) text.AppendLine($"  license: {license.Expression ?? license.Url}");
            if (selected.ProjectUrl is { Length: > 0 } project) text.AppendLine($"  project: {project}");
            if (selected.Deprecation is { } deprecation)
            {
                // When the alternate package's range is empty, TrimEnd removes the space left
                // after its id.
                string alternate = deprecation.AlternatePackage is { } use ? $"; use {use.Id} {use.Range}".TrimEnd() : "";
                text.AppendLine($"  deprecated ({string.Join(", ", deprecation.Reasons)}): {Line(deprecation.Message)}{alternate}");
            }

            foreach (PackageVulnerability advisory in selected.Vulnerabilities)
            {
                text.AppendLine($"  advisory ({advisory.Severity ?? "unknown severity"}): {advisory.AdvisoryUrl}");
            }

            text.AppendLine(selected.DependencyGroups.Count == 0 ? "  dependencies: none" : "  dependencies:");
            foreach (DependencyGroup group in selected.DependencyGroups)
            {
                text.AppendLine($"    {group.TargetFramework}: {(group.Dependencies.Count == 0 ? "none" : string.Join(", ", group.Dependencies.Select(static d => $"{d.Id} {d.Range}".TrimEnd())))}");
            }
        }

        foreach (InfoFeed feed in result.Feeds)
        {
            // Allowed is tested before Problems, so a feed that the mapping blocks gives that
            // reason even if it also has problems.
            text.AppendLine($"feed {feed.Name} ({feed.Url}): {(!feed.Allowed ? $"not read, packageSourceMapping doesn't allow {result.Id} from it" : feed.Problems.Count > 0 ? "not read" : $"{feed.Versions} version{(feed.Versions == 1 ? "" : "s")}")}");
        }

        Problems(text, result.Problems);
        return text.ToString();
    }

    private static void Problems(StringBuilder text, IReadOnlyList<string> problems)
    {
        foreach (string problem in problems)
        {
            text.AppendLine("problem: " + problem);
        }
    }

    /// <summary>The first line of <paramref name="text"/>, cut to fit one terminal line.</summary>
    private static string Line(string? text)
    {
        // The first Trim removes leading blank lines, so the first line with text is the one kept.
        // The second Trim removes the '\r' that a CRLF line keeps after the split on '\n'.
        string line = (text ?? "").Trim().Split('\n')[0].Trim();
        // A 101-character line keeps its first 97 characters plus "...", so it is 100 characters
        // long. Lines of 100 or fewer are returned whole.
        return line.Length > 100 ? line[..97] + "..." : line;
    }
}
