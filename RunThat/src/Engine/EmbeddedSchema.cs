using System.Text;

namespace RunThat.Engine;

/// <summary>
/// The schema snapshot a script carries as a second, independent comment block: the snapshot JSON,
/// one "//" line each, at the end of the script.
/// </summary>
public static class EmbeddedSchema
{
    /// <summary>Opens the block; the version lets a later format change keep old copies readable.</summary>
    public const string StartMarker = "// ── runthat schema v1 · don't edit ──";

    /// <summary>The exact final line of the block.</summary>
    public const string EndMarker = "// ── end runthat schema ──";

    /// <summary>
    /// The script text with the snapshot block appended at its end.
    /// </summary>
    /// <param name="scriptText">The content to append to.</param>
    /// <param name="snapshotJson">The snapshot JSON, as a SchemaSnapshot serializes it.</param>
    public static string Append(string scriptText, string snapshotJson)
    {
        var eol = scriptText.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var sb = new StringBuilder(scriptText);
        if (scriptText.Length > 0 && !scriptText.EndsWith('\n'))
        {
            sb.Append(eol);
        }

        sb.Append(StartMarker).Append(eol);
        // CRLF is normalized and trailing newlines are dropped first, so the snapshot's own
        // endings never mix with the script's and no empty "// " line closes the block.
        foreach (var line in snapshotJson.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
        {
            sb.Append("// ").Append(line).Append(eol);
        }

        sb.Append(EndMarker).Append(eol);
        return sb.ToString();
    }

    /// <summary>
    /// The snapshot JSON embedded in a script, or null when it carries none: each line with its
    /// three-character "// " prefix dropped, ending in a newline.
    /// </summary>
    /// <exception cref="RunThatException">The block is damaged: no end marker, or a line that isn't a comment.</exception>
    public static string? Read(string scriptText)
    {
        var found = Find(scriptText);
        if (found is null)
        {
            return null;
        }

        var (lines, start, end) = found.Value;
        if (end < 0)
        {
            throw Damaged("its end line is missing");
        }

        var sb = new StringBuilder();
        for (var i = start + 1; i < end; i++)
        {
            var line = lines[i].TrimEnd('\r');
            // An empty snapshot line is written as "// " and may lose its trailing space in an
            // editor, so a bare "//" is accepted too.
            if (!line.StartsWith("// ", StringComparison.Ordinal) && line != "//")
            {
                throw Damaged($"line {i + 1} isn't a comment");
            }

            // Read gives back the lines that Append split, each ending in "\n", so a snapshot
            // written without a final newline comes back with one.
            sb.Append(line.Length > 3 ? line[3..] : "").Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>
    /// The script text with the snapshot block removed, for editing a script in place. A script with no
    /// snapshot is returned unchanged.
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

        // No divider line is removed here, because Append wrote none before the schema block.
        var kept = lines.Take(start).Concat(lines.Skip(end + 1)).ToList();
        return string.Join('\n', kept);
    }

    /// <summary>
    /// The lines plus the block's start and end indexes, or null when the lines hold no block at all.
    /// The start marker is searched on its own so a damaged block (start, no end) is still found.
    /// </summary>
    private static (string[] Lines, int Start, int End)? Find(string scriptText)
    {
        var lines = scriptText.Split('\n');
        // The schema marker is matched exactly, not by prefix like the lock header, because it
        // carries no variable fields.
        var start = Array.FindIndex(lines, l => l.TrimEnd('\r') == StartMarker);
        return start < 0
            ? null
            : (lines, start, Array.FindIndex(lines, start + 1, l => l.TrimEnd('\r') == EndMarker));
    }

    private static RunThatException Damaged(string reason) => new(
        $"The embedded schema snapshot is damaged: {reason}. Export the script again from its source, or restore this copy from source control.");
}
