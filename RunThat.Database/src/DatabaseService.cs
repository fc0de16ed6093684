using System.Data.Common;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using RunThat.Engine;
using RunThat.ScriptSupport;
using Microsoft.Data.Sqlite;

namespace RunThat.Database;

/// <summary>
/// Reads a database that a connection name points at.
///
/// The environment variable wins over a saved connection, so the same script can read a
/// scratch copy on one machine and the real thing elsewhere. Error messages from the
/// drivers are redacted before they are reported.
/// </summary>
public sealed class DatabaseService
{
    /// <summary>The providers runthat can name a driver for.</summary>
    public static readonly IReadOnlyList<string> SupportedProviders =
        ["sqlserver", "postgresql", "mysql", "sqlite", "oracle"];

    /// <summary>
    /// Indented camelCase, with enums written as camelCase strings.
    /// </summary>
    public static JsonSerializerOptions JsonOptions => Json;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>
    /// A new store is made on each use over the same workspace, so each call sees the connections
    /// as they are saved at that moment.
    /// </summary>
    private ConnectionStore Store => new(_workspace);

    private readonly Workspace _workspace;

    public DatabaseService(Workspace workspace) => _workspace = workspace;

    /// <summary>
    /// A name's connection string, its provider and where both were found. The environment
    /// variable decides first, so a script can be pointed at a different database on one
    /// machine without anyone having to un-save a connection.
    /// </summary>
    public (string ConnectionString, string Provider, string Source) Resolve(string name, string? provider = null)
    {
        var variable = Connections.EnvironmentVariableFor(name);
        var saved = Store.List().FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        var environmentValue = Environment.GetEnvironmentVariable(variable);
        string connectionString;
        string source;
        // An empty variable counts as unset, so it falls back to the saved connection instead of
        // handing the driver an empty string.
        if (!string.IsNullOrEmpty(environmentValue))
        {
            connectionString = environmentValue;
            source = "the " + variable + " environment variable";
        }
        else if (saved is not null)
        {
            // The stored name is used rather than the caller's spelling, because the match above
            // ignores case and the store may be keyed by the exact name.
            connectionString = Store.Get(saved.Name)!;
            source = "this machine's saved connections";
        }
        else
        {
            throw new RunThatException(
                $"There's no connection named '{name}' on this machine. " +
                $"Add it with `runthat connection add {name} --provider <kind>`, or set {variable}.");
        }

        // An explicit provider overrides the saved one; a connection that comes only from the
        // environment has no saved provider, so it must be passed.
        string? kind = provider ?? saved?.Provider;
        kind = kind is null ? null : DatabaseProviders.Normalize(kind);
        if (kind is null)
        {
            throw new RunThatException(
                $"Connection '{name}' comes from {variable}, which doesn't say what kind of database it is. " +
                $"Pass --provider ({string.Join(", ", SupportedProviders)}).");
        }
        // Normalize can return kinds runthat has no driver for, such as "other", which a saved
        // connection may carry; those are refused here rather than when the connection is created.
        if (!SupportedProviders.Contains(kind))
        {
            throw new RunThatException(kind == "other"
                ? $"Connection '{name}' is saved as 'other', so runthat has no driver to open it. " +
                  $"Save it with its kind ({string.Join(", ", SupportedProviders)}) using " +
                  $"`runthat connection add {name} --provider <kind> --replace`."
                : $"'{kind}' isn't a kind of database runthat can open. Use one of: {string.Join(", ", SupportedProviders)}.");
        }
        return (connectionString, kind, source);
    }

    /// <summary>
    /// Creates a connection of the named kind over the connection string. A provider runthat
    /// can't name fails the run.
    /// </summary>
    public static DbConnection CreateConnection(string provider, string connectionString)
    {
        provider = DatabaseProviders.Normalize(provider);
        try
        {
            return provider switch
            {
                "sqlserver" => new SqlConnection(connectionString),
                "postgresql" => new NpgsqlConnection(connectionString),
                "mysql" => new MySqlConnection(connectionString),
                "sqlite" => new SqliteConnection(connectionString),
                "oracle" => new OracleConnection(connectionString),
                _ => throw new RunThatException($"'{provider}' isn't a kind of database runthat can open.")
            };
        }
        catch (Exception e) when (e is ArgumentException or FormatException or KeyNotFoundException)
        {
            // The driver rejects the string's shape: the keyword it names isn't the
            // provider's, or a value can't be read as the named type.
            throw new RunThatException($"The connection string isn't valid for {provider}: {e.Message}");
        }
    }

    /// <summary>
    /// Opens the database and closes it again: the answer to "can I reach this?", for
    /// runthat connection test. A string that doesn't open says why, redacted, and the
    /// test reports failure rather than throwing, so a runner can test several names in
    /// one pass.
    /// </summary>
    public async Task<ConnectionTest> TestAsync(string name, string? provider = null, CancellationToken cancellationToken = default)
    {
        var (connectionString, kind, source) = Resolve(name, provider);
        // Elapsed time is reported on failure too, so a timeout can be told apart from an
        // immediate refusal.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            await using var connection = CreateConnection(kind, connectionString);
            await connection.OpenAsync(cancellationToken);
            // ServerVersion is read while the connection is still open, before disposal.
            return new ConnectionTest(name, kind, source, true, connection.ServerVersion, stopwatch.ElapsedMilliseconds, null);
        }
        catch (Exception e) when (e is DbException or InvalidOperationException or NotSupportedException
            or RunThatException or TimeoutException or System.Net.Sockets.SocketException)
        {
            // Driver messages can echo parts of the connection string, so they are redacted before
            // going into the result.
            return new ConnectionTest(name, kind, source, false, null, stopwatch.ElapsedMilliseconds, Redactor.Redact(e.Message));
        }
    }

    /// <summary>
    /// The database's tables, views and stored procedures, read through the named connection.
    /// The schema is read once and kept in a file; <paramref name="refresh"/> reads it again.
    /// </summary>
    public async Task<DatabaseSchema> SchemaAsync(string name, string? schema = null, bool refresh = false, string? provider = null, CancellationToken cancellationToken = default)
    {
        var (connectionString, kind, _) = Resolve(name, provider);
        var cacheFile = CacheFile(name, schema);
        if (!refresh && File.Exists(cacheFile))
        {
            try
            {
                var cached = JsonSerializer.Deserialize<DatabaseSchema>(
                    await File.ReadAllTextAsync(cacheFile, cancellationToken), Json);
                // A cached file written for another provider is read again.
                if (cached is not null && cached.Provider == kind)
                {
                    // Only a cache whose provider matches the resolved kind is used; a mismatch,
                    // or a file that deserializes to null, falls through to a fresh read that
                    // overwrites it.
                    return cached with { Cached = true };
                }
            }
            catch (JsonException)
            {
                // A cache that can't be read is replaced rather than failing the run,
                // because the schema is always recoverable from the database it came from.
            }
        }

        DatabaseSchema loaded;
        try
        {
            await using var connection = CreateConnection(kind, connectionString);
            loaded = await SchemaReader.ReadAsync(connection, name, kind, schema, cancellationToken);
        }
        catch (Exception e) when (e is DbException or InvalidOperationException or NotSupportedException
            or TimeoutException or System.Net.Sockets.SocketException)
        {
            // Resolve and CreateConnection errors are already RunThatExceptions and pass through
            // unchanged; only driver and network failures are wrapped.
            throw new RunThatException($"Couldn't read the schema of {name}: {Redactor.Redact(e.Message)}");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);
        var temp = cacheFile + $".{Guid.NewGuid():N}.tmp";
        // Cached is stored as false and set to true only when the file is read back, so the flag
        // always describes the current call rather than the one that wrote the file.
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(loaded with { Cached = false }, Json), cancellationToken);
        // The schema is written to a uniquely named temp file and then moved over the cache, so a
        // reader never sees a half-written file and two runs that refresh the same name at once
        // don't interleave their writes; the last move wins.
        File.Move(temp, cacheFile, overwrite: true);
        return loaded;
    }

    private string CacheFile(string name, string? schema)
    {
        // Every schema filter of a connection shares the connection's cache folder; no filter
        // reads the whole database into "all.json".
        var folder = Store.SchemaCacheFolder(name);
        if (schema is null)
        {
            return Path.Combine(folder, "all.json");
        }
        // A schema is part of what was read, so the same connection's two reads can't
        // overwrite each other. The filter is cleaned so the name is safe on every disk,
        // and 8 hex digits of its own hash keep "a.b" and "a_b" apart however they're spelled.
        var cleaned = new string(schema.Select(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_').ToArray());
        // With schema "dbo.Sales", the cleaned part is "dbo_Sales" and the suffix is the first 8
        // hex digits of the SHA-256 of the unchanged text, so "dbo.Sales" and "dbo_Sales" clean to
        // the same text but land in different files.
        return Path.Combine(folder,
            $"schema-{cleaned}-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(schema))).Substring(0, 8)}.json");
    }
}

/// <summary>
/// Turns a database's schema into the model snapshot an EF Core project is checked against.
/// </summary>
public static class ModelSnapshots
{
    /// <summary>The most tables and views taken without --table.</summary>
    public const int MaxWithoutTables = 100;

    /// <summary>
    /// The SnapshotConnection a set of tables reads as. With no tables, every table and view
    /// becomes one, which is the whole database and so refuses past <see cref="MaxWithoutTables"/>.
    /// </summary>
    public static SnapshotConnection From(DatabaseSchema schema, IReadOnlyList<string> tables)
    {
        List<DbObjectInfo> objects;
        if (tables.Count > 0)
        {
            // Names that find the same object are collapsed, so repeating a --table or spelling it
            // two ways doesn't add the table twice.
            objects = tables.Select(t => RecordWriter.Find(schema, t)).Distinct().ToList();
        }
        else
        {
            // Stored procedures are left out because the snapshot describes only tables and views.
            objects = schema.Objects.Where(o => o.Kind is DbObjectKind.Table or DbObjectKind.View).ToList();
            if (objects.Count > MaxWithoutTables)
            {
                throw new RunThatException(
                    $"{schema.Connection} has {objects.Count} tables and views, more than the {MaxWithoutTables} " +
                    "runthat takes without being told which. EF Core builds its model from all of them at the start " +
                    "of every run, so pick the ones the script uses with --table (repeat it), or limit it to one " +
                    "schema with --schema.");
            }
        }
        // Reached both with an empty database and with a filter that matched nothing.
        if (objects.Count == 0)
        {
            throw new RunThatException(schema.Connection + " has no tables or views" +
                (schema.SchemaFilter is null ? "" : " in schema " + schema.SchemaFilter) + " to take a model of.");
        }

        var schemas = objects.Select(o => o.Schema).Distinct(StringComparer.Ordinal).ToList();
        // Schemas are compared ordinally, so names differing only in case count as different
        // databases.
        if (schema.Provider == "mysql" && schemas.Count > 1)
        {
            throw new RunThatException(
                "Those tables are in " + string.Join(", ", schemas) + ". A MySQL model can only use one database: " +
                "pass --schema with the one the script uses.");
        }

        return new SnapshotConnection(
            Provider: schema.Provider,
            ServerVersion: schema.ServerVersion,
            Schema: schema.SchemaFilter,
            Tables: new List<SnapshotTable>(objects.Select(o => new SnapshotTable(
                o.Schema,
                o.Name,
                o.Kind == DbObjectKind.View ? "view" : "table",
                new List<SnapshotColumn>(o.Columns.Select(c => new SnapshotColumn(
                    c.Name,
                    // The database's own type name.
                    c.Type,
                    // The CLR type the column maps to, without nullability.
                    RecordWriter.CSharpType(c with { Nullable = false }, schema.Provider),
                    c.Nullable,
                    c.PrimaryKey,
                    c.Identity))),
                o.ForeignKeys.Count == 0 ? null : new List<SnapshotForeignKey>(o.ForeignKeys.Select(f => new SnapshotForeignKey(
                    f.Name,
                    f.Columns,
                    f.ReferencedSchema,
                    f.ReferencedTable,
                    f.ReferencedColumns)))))));
    }

    /// <summary>Writes a prepared connection's list of tables.</summary>
    public static string Save(string scriptPath, string connection, SnapshotConnection model)
        => SchemaSnapshot.SaveConnection(scriptPath, connection, model);
}

/// <summary>
/// Takes a model of a connection's database from its schema, using the cached schema
/// when there is one, and says which it used.
/// </summary>
public sealed class CachedSchemaModelSource(Workspace workspace) : ISchemaModelSource
{
    public (SnapshotConnection Model, string Freshness) Take(string connection, string? provider)
    {
        // This member is synchronous, so it blocks on the async read; it always passes no schema
        // filter, so it reads and caches the whole database.
        var schema = new DatabaseService(workspace).SchemaAsync(connection, provider: provider).GetAwaiter().GetResult();
        // With no tables named, a database of more than MaxWithoutTables tables and views fails
        // here.
        return (ModelSnapshots.From(schema, []), schema.Cached ? "the cached schema" : "the database's catalog");
    }
}
