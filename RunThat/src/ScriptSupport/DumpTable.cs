namespace RunThat.ScriptSupport;

/// <summary>
/// What Dump() reads out of a value: a columns-and-rows shape for the ones that are tables, or
/// the value itself for the ones that aren't.
/// </summary>
internal sealed class DumpTable
{
    public required string Kind { get; init; }
    public required DumpColumn[] Columns { get; init; }
    /// <summary>
    /// A list rather than an array, so rows can be appended during the read.
    /// </summary>
    public required List<object?[]> Rows { get; init; }

    /// <summary>The value, for non-table shapes.</summary>
    public object? Value { get; init; }

    /// <summary>Whether the read stopped before the end.</summary>
    public bool More { get; init; }

    /// <summary>Whether the value was a sequence.</summary>
    public bool IsSequence { get; init; }
}

/// <summary>A column of a <see cref="DumpTable"/>, plus whether its values are numbers.</summary>
internal sealed record DumpColumn(string Name, string Type, bool Numeric);
