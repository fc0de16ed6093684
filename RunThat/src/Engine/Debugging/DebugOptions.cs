using System.Text.Json.Serialization;

namespace RunThat.Engine.Debugging;

/// <summary>How one debug session runs, and the bounds on what it reports. Every field is optional.</summary>
public sealed record DebugOptions(int MaxHits = DebugJson.DefaultMaxHits, string? Debugger = null, TimeSpan? Timeout = null, int? MaxOutputChars = null);
