using System.Text.Json.Serialization;

namespace RunThat.Engine.Debugging;

/// <summary>The versioned wire format of a debug report. <c>Version</c> tells the shapes apart if it ever grows.</summary>
public static class DebugJson
{
    /// <summary>
    /// Bumped only when the serialized report shape changes, so readers can tell the versions
    /// apart.
    /// </summary>
    public const int Version = 1;

    /// <summary>The number of breakpoint pauses reported by default.</summary>
    public const int DefaultMaxHits = 50;

    /// <summary>The maximum length of a rendered value.</summary>
    public const int MaxValueLength = 1000;

    /// <summary>Readable locals per pause record, at most.</summary>
    public const int MaxLocals = 100;

    /// <summary>Call-stack frames per pause record, at most.</summary>
    public const int MaxFrames = 50;

    /// <summary>Serializes a report.</summary>
    public static string Serialize(DebugReport report) => PackageJson.Serialize(report);
}
