using System.Text;

namespace RunThat.Engine.Debugging;

/// <summary>The terminal rendering of pause records and an unhandled error.</summary>
public static class DebugText
{
    /// <summary>One breakpoint hit: a heading, the call stack, then the locals aligned in columns.</summary>
    public static string Hit(DebugHit hit, int number)
        => Block($"── breakpoint {Path.GetFileName(hit.File)}:{hit.Line} (hit {number}) ──", hit.Stack, hit.Locals);

    /// <summary>The unhandled error the same way, headed by its type and message line.</summary>
    public static string Error(DebugError error)
        => Block($"── unhandled {error.Type} at {(error.File is null ? "?" : Path.GetFileName(error.File))}:{error.Line?.ToString() ?? "?"} ──{Environment.NewLine}  {error.Message}", error.Stack, error.Locals);

    /// <summary>
    /// Shared by hits and errors so both print the same stack and locals layout.
    /// </summary>
    private static string Block(string heading, IReadOnlyList<DebugFrame> stack, IReadOnlyList<DebugLocal> locals)
    {
        var builder = new StringBuilder();
        builder.AppendLine(heading);
        foreach (var frame in stack)
            builder.AppendLine(frame.File is null ? "  at " + frame.Name : $"  at {frame.Name} in {frame.File}:line {frame.Line}");
        if (locals.Count > 0)
        {
            // Columns fit the longest name but stop at 30 characters, so one long name cannot push
            // every row right; longer names overflow their column.
            var nameWidth = Math.Min(30, locals.Max(l => l.Name.Length));
            // Type column is capped at 40 the same way; Max is safe here because the list is
            // non-empty.
            var typeWidth = Math.Min(40, locals.Max(l => l.Type.Length));
            foreach (var local in locals)
                builder.AppendLine($"  {local.Name.PadRight(nameWidth)}  {local.Type.PadRight(typeWidth)}  {local.Value.ReplaceLineEndings(" ")}");
        }
        return builder.ToString();
    }
}
