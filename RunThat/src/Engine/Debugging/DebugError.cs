using System.Text.Json.Serialization;

namespace RunThat.Engine.Debugging;

/// <summary>An exception that escaped the script: its type and message, where it threw, the stack and the locals there.</summary>
public sealed record DebugError(string Type, string Message, string? File, int? Line, IReadOnlyList<DebugFrame> Stack, IReadOnlyList<DebugLocal> Locals);
