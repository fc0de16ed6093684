using System.Text.Json.Serialization;

namespace RunThat.Engine.Debugging;

/// <summary>One readable local at a pause point: the variable's name, its CLR type, and its value.</summary>
public sealed record DebugLocal(string Name, string Type, string Value);
