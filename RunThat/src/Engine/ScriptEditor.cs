using System.Text.RegularExpressions;

namespace RunThat.Engine;

/// <summary>
/// Edits a run file's directive preamble in place: <c>AddPackage</c> writes a pinned, validated
/// <c>#:package</c> line into the script's preamble.
/// </summary>
/// <remarks>
/// Only the lines are changed; everything the author wrote stays byte-identical. <see cref="ScriptParser"/>
/// is used to find the packages the script already declares.
/// </remarks>
public static partial class ScriptEditor
{
    [GeneratedRegex(@"^[A-Za-z0-9_][A-Za-z0-9_.\-]*$")]
    private static partial Regex PackageId();

    /// <summary>An exact NuGet version: no floating ranges.</summary>
    [GeneratedRegex(@"^\d+(\.\d+){1,3}(-[0-9A-Za-z][0-9A-Za-z.\-]*)?(\+[0-9A-Za-z.\-]+)?$")]
    private static partial Regex ExactVersion();

    /// <summary>
    /// Returns the script with <c>#:package &lt;id&gt;@&lt;version&gt;</c> added to its preamble. A
    /// package already declared under that id is refused rather than duplicated.
    /// </summary>
    public static string AddPackage(string scriptText, string id, string version)
    {
        // Trimming before validation lets pasted input with stray spaces through.
        id = id.Trim();
        version = version.Trim();
        if (!PackageId().IsMatch(id))
            throw new RunThatException($"'{id}' isn't a valid package name.");
        // Accepts 2 to 4 numeric parts, e.g. "2.1.35" or "1.0-beta+abc"; ranges like "[1,2)" or
        // "1.*" are refused.
        if (!ExactVersion().IsMatch(version))
            throw new RunThatException(
                $"'{version}' isn't an exact version. Pin one, for example 2.1.35, " +
                $"so every machine gets the same package.");

        // Ids compare ignoring case, so "Dapper" and "dapper" count as the same package.
        if (ScriptParser.Parse("script.cs", scriptText).Packages.Any(p =>
                string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)))
        {
            throw new RunThatException(
                $"Package '{id}' is already in the script. Change its #:package line to update it.");
        }

        // One CRLF anywhere makes the whole file count as CRLF, and the new line follows that.
        var eol = scriptText.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        // Splitting on '\n' alone leaves a trailing '\r' on each CRLF line, so Join('\n') later
        // restores the original endings unchanged.
        var lines = scriptText.Split('\n').ToList();

        var last = lines.FindLastIndex(l => l.TrimStart().StartsWith("#:package", StringComparison.Ordinal));
        // New lines go after the last existing package line, else just below a "#!" shebang, else
        // at the very top.
        var insertAt = last >= 0
            ? last + 1
            : lines.Count > 0 && lines[0].TrimStart().StartsWith("#!", StringComparison.Ordinal) ? 1 : 0;

        // Carry "\r" only for CRLF files.
        var line = $"#:package {id}@{version}" + (eol == "\r\n" ? "\r" : "");
        lines.Insert(insertAt, line);
        // No preamble at all: keep the package line from running into the code on line 2.
        if (last < 0 && insertAt + 1 < lines.Count && lines[insertAt + 1].Trim().Length > 0
            && !lines[insertAt + 1].TrimStart().StartsWith("#:", StringComparison.Ordinal))
            lines.Insert(insertAt + 1, eol == "\r\n" ? "\r" : "");
        return string.Join('\n', lines);
    }
}
