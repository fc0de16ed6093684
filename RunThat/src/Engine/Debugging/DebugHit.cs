using System.Text.Json.Serialization;

namespace RunThat.Engine.Debugging;

/// <summary>One paused breakpoint hit: where it stopped, the call stack, and the locals in scope.</summary>
public sealed record DebugHit(int Line, string File, IReadOnlyList<DebugFrame> Stack, IReadOnlyList<DebugLocal> Locals);
