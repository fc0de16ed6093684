using System.Text.Json.Serialization;

namespace RunThat.Engine.Debugging;

/// <summary>One call-stack frame. <c>File</c> is <c>null</c> when the frame has no source file.</summary>
public sealed record DebugFrame(string Name, string? File, int? Line);
