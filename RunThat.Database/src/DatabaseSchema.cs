namespace RunThat.Database;

using System.Text.Json;
using System.Text.Json.Serialization;
using RunThat.Engine;

/// <summary>
/// One connection's schema, captured over ADO.NET and cached to disk.
/// </summary>
public sealed record DatabaseSchema(
    string Connection,
    string Provider,
    string ServerVersion,
    DateTimeOffset LoadedAt,
    long ElapsedMilliseconds,
    string SchemaFilter,
    IReadOnlyList<SchemaInfo> Schemas)
{
    /// <summary>
    /// Objects is derived from Schemas and kept out of the cache file, so it is rebuilt on every
    /// read.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<DbObjectInfo> Objects => Schemas.SelectMany(s => s.Objects);

    /// <summary>False on the load that just happened, true for a schema folded out of the cache.</summary>
    public bool Cached { get; init; }
}

/// <summary>
/// The Objects here hold the tables, views and other kinds in one schema. Find filters them down to
/// tables and views.
/// </summary>
public sealed record SchemaInfo(string Name, IReadOnlyList<DbObjectInfo> Objects);
