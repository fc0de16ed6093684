/*
 * Holds one parsed script: its path, packages, properties, connection data, diagnostics and code,
 * all set once through init accessors, with the required ones forced at construction.
 */
using System.Collections.Generic;

namespace RunThat.Engine;

public sealed class ParsedScript
{
    public required string Path { get; init; }
    public required IReadOnlyList<PackageRef> Packages { get; init; }
    public required IReadOnlyDictionary<string, string> Properties { get; init; }
    /// <summary>
    /// Connection lists and maps default to empty, so a parser may leave them unset.
    /// </summary>
    public IReadOnlyList<string> Connections { get; init; } = System.Array.Empty<string>();
    public IReadOnlyDictionary<string, string> ConnectionProviders { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, ConnectionMode> ConnectionModes { get; init; } = new Dictionary<string, ConnectionMode>();
    /// <summary>
    /// Any connection without an entry in ConnectionModes falls back to Plain, such as a name
    /// listed only in Connections.
    /// </summary>
    public ConnectionMode ModeOf(string connection) =>
        ConnectionModes.TryGetValue(connection, out var mode) ? mode : ConnectionMode.Plain;
    public required IReadOnlyList<ScriptDiagnostic> Errors { get; init; }
    public required string Code { get; init; }
    /// <summary>
    /// True once Errors holds at least one diagnostic; an empty list means none.
    /// </summary>
    public bool HasErrors => Errors.Count > 0;
}
