namespace RunThat.Database;

/// <summary>The outcome of one connection probe.</summary>
public sealed record ConnectionTest(
    string? Connection,
    string? Provider,
    string? From,
    bool Ok,
    string? ServerVersion,
    long ElapsedMilliseconds,
    string? Error);
