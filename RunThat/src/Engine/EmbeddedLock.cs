using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RunThat.Engine;

/// <summary>
/// The lock embedded inside a run file: a marker-delimited block of "//" comment lines that holds the
/// script's NuGet lock file as one JSON object, so the file is everything the runner needs. The block
/// sits at the end of the script.
/// </summary>
public static partial class EmbeddedLock
{
    /// <summary>The exact final line of the embedded block.</summary>
    public const string EndMarker = "// ── end runthat lock ──";

    /// <summary>Opens the block's header line; the format version follows it.</summary>
    private const string StartPrefix = "// ── runthat lock";

    /// <summary>Re-serializes JSON with no indentation.</summary>
    private static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Indented re-serialization, for the lock JSON handed back by <see cref="Read"/>.</summary>
    private static readonly JsonSerializerOptions Indented = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };

    /// <summary>
    /// The script text with the lock appended on its own. An existing embedded lock is a hard error.
    /// </summary>
    /// <param name="scriptText">The script content; the block goes at its end, blank-line separated.</param>
    /// <param name="lockJson">The NuGet lock file content to embed.</param>
    /// <param name="sourceName">What the block is named in: the source script or package, for the reader's eye.</param>
    /// <param name="exportedOn">The export date named in the block; only for the reader's eye.</param>
    /// <param name="schemaJson">
    /// The schema snapshot JSON whose hash also salts the block, or null when the script has none.
    /// Lets the staleness check catch a snapshot-only edit; null keeps the hash the lock alone gave.
    /// </param>
    public static string Append(string scriptText, string lockJson, string sourceName, DateOnly exportedOn, string? schemaJson = null)
    {
        // Find matches the header prefix alone, so even a damaged block with no end marker counts
        // as present and blocks a second append.
        if (Find(scriptText) is not null)
        {
            throw new RunThatException("This script already has an embedded lock.");
        }

        // The block takes the script's own line ending: any CRLF in the text makes every added
        // line CRLF, otherwise LF.
        var eol = scriptText.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        if (scriptText.Length > 0 && !scriptText.EndsWith('\n'))
        {
            scriptText += eol;
        }

        var sb = new StringBuilder(scriptText);
        sb.Append(eol); // the blank divider line, which Strip removes along with the block
        // The hash covers the script text as Strip gives it back, ending in a line break, before
        // the block is added, so a reader has to strip the block before rehashing.
        sb.Append($"{StartPrefix} v1 · exported {exportedOn:yyyy-MM-dd} from {sourceName} · src {SourceHash(scriptText, lockJson, schemaJson)} · don't edit ──").Append(eol);
        foreach (var line in CompactLines(lockJson))
        {
            sb.Append("// ").Append(line).Append(eol);
        }

        sb.Append(EndMarker).Append(eol);
        return sb.ToString();
    }

    /// <summary>
    /// The embedded lock in a script, read back: the lock JSON, the source name and date the header
    /// names, and the source hash that says whether the lock still matches the body. Null when the
    /// script carries no lock.
    /// </summary>
    /// <exception cref="RunThatException">The block is damaged: no end marker, or content that isn't lock JSON (a merge conflict landing inside it, say).</exception>
    public static EmbeddedLockInfo? Read(string scriptText)
    {
        var found = Find(scriptText);
        if (found is null)
        {
            return null;
        }

        var (lines, start, end) = found.Value;
        // The header regex accepts only "v1" and a twelve-digit lowercase hex hash, so a header
        // line with a later version or a changed stamp counts as damaged.
        var m = HeaderPattern().Match(lines[start].TrimEnd('\r'));
        if (!m.Success)
        {
            throw Damaged("its first line isn't a runthat lock header");
        }

        if (end < 0)
        {
            throw Damaged("its end line is missing");
        }

        var sb = new StringBuilder();
        for (var i = start + 1; i < end; i++)
        {
            var line = lines[i].TrimEnd('\r');
            if (!line.StartsWith("//", StringComparison.Ordinal))
            {
                throw Damaged($"line {i + 1} isn't a comment");
            }

            // Only "//" is dropped, so each line keeps the space after it; that leading whitespace
            // is harmless to the JSON parser.
            sb.Append(line[2..]).Append('\n'); // drop the "//" comment prefix
        }

        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(sb.ToString());
        }
        catch (JsonException)
        {
            throw Damaged("its content isn't valid lock JSON");
        }

        // A parse that gives an array, a scalar or an object without a "dependencies" object is
        // rejected, which catches stray text that still happens to be valid JSON.
        if (parsed is not JsonObject o || o["dependencies"] is not JsonObject)
        {
            throw Damaged("its content isn't a NuGet lock file");
        }

        // The lock comes back re-indented, not as written, so compare locks with SameLock and not
        // by string equality.
        return new EmbeddedLockInfo(m.Groups["source"].Value, m.Groups["date"].Value, m.Groups["hash"].Value,
            o.ToJsonString(Indented) + Environment.NewLine);
    }

    /// <summary>
    /// The script text with its embedded lock removed, for editing a script in place: the block plus the
    /// blank divider line before it. A script with no lock is returned unchanged.
    /// </summary>
    /// <exception cref="RunThatException">The block is damaged: a start marker with no end marker.</exception>
    public static string Strip(string scriptText)
    {
        var found = Find(scriptText);
        if (found is null)
        {
            return scriptText;
        }

        var (lines, start, end) = found.Value;
        if (end < 0)
        {
            throw Damaged("its end line is missing");
        }

        // The blank divider line goes only when it is blank after trimming; otherwise the script's
        // last line before the block is kept.
        var from = start > 0 && lines[start - 1].Trim().Length == 0 ? start - 1 : start;
        var kept = lines.Take(from).Concat(lines.Skip(end + 1)).ToList();
        // Lines are rejoined with "\n" only; any "\r" stays on its own line, so CRLF text keeps
        // its endings.
        return string.Join('\n', kept);
    }

    /// <summary>
    /// The short fingerprint stamped into the block's header: the first twelve hex digits of a SHA-256
    /// over the script text (line endings normalized), the lock JSON re-serialized in one canonical form
    /// (so the writer's indentation never matters), and, when the script carries one, the schema
    /// snapshot JSON as well: a snapshot-only edit then shows as a mismatch like any other edit.
    /// </summary>
    /// <param name="scriptText">The script text to fingerprint.</param>
    /// <param name="lockJson">The lock to fingerprint.</param>
    /// <param name="schemaJson">The schema snapshot JSON to salt in, or null when the script has none.</param>
    public static string SourceHash(string scriptText, string lockJson, string? schemaJson = null)
    {
        var normalized = scriptText.Replace("\r\n", "\n", StringComparison.Ordinal);
        // A lock that parses to JSON null hashes as an empty string; invalid JSON throws
        // JsonException here, not RunThatException.
        var canonical = JsonNode.Parse(lockJson)?.ToJsonString(Compact) ?? "";

        // Added only when present, so a schema-less script hashes exactly as the lock alone gives.
        var schema = schemaJson is null ? "" : "\0" + JsonNode.Parse(schemaJson)?.ToJsonString(Compact);
        // The "\0" separators keep script and lock from shifting into one another: moving text
        // across the boundary changes the hashed bytes. Twelve hex digits are the first 48 bits of
        // the digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized + "\0" + canonical + schema)))[..12].ToLowerInvariant();
    }

    /// <summary>
    /// Whether two lock contents are the same lock: JSON equality, so spacing and line endings never
    /// matter.
    /// </summary>
    public static bool SameLock(string a, string b) =>
        JsonNode.DeepEquals(JsonNode.Parse(a), JsonNode.Parse(b));

    /// <summary>
    /// The lock JSON re-flowed to the block's compact shape: the root, "dependencies", and each framework
    /// under it hold one property per line, and each package entry sits on a single line. The output
    /// parses back to a node DeepEquals-equal to the input.
    /// </summary>
    internal static List<string> CompactLines(string lockJson)
    {
        if (JsonNode.Parse(lockJson) is not JsonObject o)
        {
            throw new RunThatException("The lock file isn't valid JSON.");
        }

        var lines = new List<string> { "{" };
        var all = o.ToList();
        for (var i = 0; i < all.Count; i++)
        {
            var (key, node) = all[i];
            var comma = i < all.Count - 1 ? "," : "";
            if (key == "dependencies" && node is JsonObject deps)
            {
                lines.Add("  " + Quote(key) + ":{");
                var frameworks = deps.ToList();
                for (var j = 0; j < frameworks.Count; j++)
                {
                    var (fw, packages) = frameworks[j];
                    lines.Add("    " + Quote(fw) + ":{");
                    var entries = (packages as JsonObject)?.ToList() ?? [];
                    for (var k = 0; k < entries.Count; k++)
                    {
                        // A package entry whose value isn't an object is written as an empty
                        // object, so the output then no longer DeepEquals the input.
                        lines.Add("      " + Quote(entries[k].Key) + ":" + (entries[k].Value?.ToJsonString(Compact) ?? "null") + (k < entries.Count - 1 ? "," : ""));
                    }

                    lines.Add("    }" + (j < frameworks.Count - 1 ? "," : ""));
                }

                lines.Add("  }" + comma);
            }
            else
            {
                // Every other root property, and "dependencies" when it isn't an object, is
                // written whole on one compact line.
                lines.Add($"  {Quote(key)}:{node?.ToJsonString(Compact) ?? "null"}{comma}");
            }
        }

        lines.Add("}");
        return lines;
    }

    /// <summary>
    /// Serializing the string with the relaxed encoder gives a JSON string literal with only the
    /// escapes JSON requires.
    /// </summary>
    private static string Quote(string value) => JsonSerializer.Serialize(value, Compact);

    /// <summary>
    /// The lines plus the block's start and end indexes, or null when the lines hold no block at all.
    /// </summary>
    private static (string[] Lines, int Start, int End)? Find(string scriptText)
    {
        var lines = scriptText.Split('\n');
        // The start is matched by prefix, because the header carries a date, a name and a hash
        // after it; only the first block in the text is found.
        var start = Array.FindIndex(lines, l => l.TrimEnd('\r').StartsWith(StartPrefix, StringComparison.Ordinal));
        return start < 0
            ? null
            : (lines, start, Array.FindIndex(lines, start + 1, l => l.TrimEnd('\r') == EndMarker));
    }

    private static RunThatException Damaged(string reason) => new(
        $"The embedded lock is damaged: {reason}. It may have been edited by hand or left with merge conflict markers. Export the script again from its source, or restore this copy from source control.");

    /// <summary>The block's opening line: the version, the export date, the exporting source, and the source hash.</summary>
    [GeneratedRegex("^// ── runthat lock v1 · exported (?<date>\\d{4}-\\d{2}-\\d{2}) from (?<source>.+) · src (?<hash>[0-9a-f]{12}) · don't edit ──$")]
    private static partial Regex HeaderPattern();
}
