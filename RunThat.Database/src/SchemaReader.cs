/*
 * Reads a database catalogue through the query set chosen for the provider and turns it into a
 * sorted schema model. ReadAsync opens the connection and runs three queries in order (objects,
 * columns, keys), each through QueryAsync, which loads every row into an object array. Objects and
 * columns fill one shared dictionary of Builder instances keyed by schema and name, while a list
 * keeps them in first-seen order. Key rows are grouped per constraint and attached only to
 * builders that already exist. Each builder then produces an immutable object, and the objects are
 * grouped by schema and sorted.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace RunThat.Database;

/// <summary>What kind of object a row in the catalogue is.</summary>
public enum DbObjectKind { Table, View, Procedure, Function }

/// <summary>
/// Reads a database's schema through its own provider, using the catalogue queries that belong to
/// that provider. The result is a plain model: every consumer works from the same shapes regardless
/// of engine.
/// </summary>
internal static class SchemaReader
{
    /// <summary>
    /// One catalogue read is a handful of small queries; a generous timeout keeps a slow connection
    /// from failing a read that would have worked.
    /// </summary>
    private const int CommandTimeoutSeconds = 120;

    public static async Task<DatabaseSchema> ReadAsync(
        DbConnection connection, string name, string provider, string? schema, CancellationToken cancellationToken)
    {
        // The clock starts before the connection opens, so the reported time includes opening and
        // all three queries.
        var clock = Stopwatch.StartNew();
        var catalog = CatalogQueries.For(provider);
        // The connection is opened here but never closed in this method, so its lifetime stays
        // with the caller.
        await connection.OpenAsync(cancellationToken);

        var objects = new Dictionary<(string Schema, string Name), Builder>();
        var order = new List<Builder>();
        // The kind is applied only when the builder is created, so a column row for an object
        // already listed keeps that object's kind, while a column for an unlisted name creates a
        // Table. Keys compare ordinally, so names differing only in case become separate objects.
        Builder For(string s, string table, DbObjectKind kind)
        {
            if (!objects.TryGetValue((s, table), out var builder))
            {
                objects[(s, table)] = builder = new Builder(s, table, kind);
                order.Add(builder);
            }
            return builder;
        }

        // Row layout is schema, name and kind text.
        foreach (var row in await QueryAsync(connection, catalog, catalog.Objects, schema, cancellationToken))
            For(Text(row[0]), Text(row[1]), KindOf(Text(row[2])));

        // Row layout is schema, table, column, type, nullable flag, identity flag and position; a
        // null position becomes 0 through Convert.ToInt32.
        foreach (var row in await QueryAsync(connection, catalog, catalog.Columns, schema, cancellationToken))
            For(Text(row[0]), Text(row[1]), DbObjectKind.Table).Columns.Add(new ColumnRow(
                Text(row[2]), Text(row[3]), Flag(row[4]), Flag(row[5]), Convert.ToInt32(row[6])));

        // The referenced fields keep null instead of going through Text, which would turn them
        // into empty strings and hide the case that Build falls back on.
        var keyRows = (await QueryAsync(connection, catalog, catalog.Keys, schema, cancellationToken))
            .Select(row => new KeyRow(
                Text(row[0]), Text(row[1]), Text(row[2]), Text(row[3]), Text(row[4]),
                row[5] is null ? null : Text(row[5]), row[6] is null ? null : Text(row[6]),
                row[7] is null ? null : Text(row[7]), Convert.ToInt32(row[8])))
            .GroupBy(k => (k.Kind, k.Schema, k.Table, k.Constraint));
        foreach (var group in keyRows)
        {
            // Keys for tables that neither earlier query returned are dropped.
            if (!objects.TryGetValue((group.Key.Schema, group.Key.Table), out var builder)) continue;
            var ordered = group.OrderBy(k => k.Position).ToList();
            // Kind "p" marks primary key columns and any other kind is treated as a foreign key;
            // rows at positions 2 then 1 are added as 1, 2.
            if (group.Key.Kind == "p") builder.PrimaryKey.AddRange(ordered.Select(k => k.Column));
            else builder.ForeignKeys.Add(ordered);
        }

        // Grouping is ordinal but the ordering ignores case, so "dbo" sorts before "Sales". Within
        // a schema, objects sort in enum order (Table, View, Procedure, Function) and then by
        // name.
        var byDbSchema = order
            .Select(b => b.Build(provider, objects))
            .GroupBy(o => o.Schema, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new SchemaInfo(g.Key, [.. g
                .OrderBy(o => o.Kind).ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase)]))
            .ToList();

        return new DatabaseSchema(name, provider, connection.ServerVersion, DateTimeOffset.Now,
            clock.ElapsedMilliseconds, schema, byDbSchema);
    }

    private static async Task<List<object[]>> QueryAsync(DbConnection connection, CatalogQueries catalog,
        string sql, string? schema, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = CommandTimeoutSeconds;
        catalog.AddSchema(command, schema);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rows = new List<object[]>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var row = new object[reader.FieldCount];
            // Database nulls are stored as plain null, not DBNull, so the is-null checks above and
            // in Text and Flag see them.
            for (var i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null! : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Catalogue strings may arrive as text or as raw bytes - accept either rather than
    /// special-casing an engine.
    /// </summary>
    private static string Text(object? value) => value switch
    {
        null => "",
        byte[] bytes => Encoding.UTF8.GetString(bytes),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>
    /// A presence flag, normalised: catalogues answer 1/0 or <c>YES</c>/<c>NO</c>, and drivers may
    /// return <c>bool</c> already.
    /// </summary>
    private static bool Flag(object? value) => value switch
    {
        null => false,
        bool b => b,
        string s => s is "1" or "YES" or "Y" or "true" or "t",
        _ => Convert.ToInt64(value) != 0,
    };

    /// <summary>
    /// Matching ignores case; any unrecognised text, including empty, is treated as a table.
    /// </summary>
    private static DbObjectKind KindOf(string kind) => kind.ToLowerInvariant() switch
    {
        "view" => DbObjectKind.View,
        "procedure" => DbObjectKind.Procedure,
        "function" => DbObjectKind.Function,
        _ => DbObjectKind.Table,
    };

    private sealed record ColumnRow(string Name, string Type, bool Nullable, bool Identity, int Position);

    private sealed record KeyRow(string Constraint, string Kind, string Schema, string Table, string Column,
        string? ReferencedSchema, string? ReferencedTable, string? ReferencedColumn, int Position);

    /// <summary>
    /// Collects one object's columns and keys across the separate queries until Build turns them
    /// into the final model.
    /// </summary>
    private sealed class Builder
    {
        public Builder(string schema, string name, DbObjectKind kind) { Schema = schema; Name = name; Kind = kind; }
        public string Schema { get; }
        public string Name { get; }
        public DbObjectKind Kind { get; }
        public List<ColumnRow> Columns { get; } = [];
        public List<string> PrimaryKey { get; } = [];
        public List<List<KeyRow>> ForeignKeys { get; } = [];

        public DbObjectInfo Build(string provider, Dictionary<(string Schema, string Name), Builder> all)
        {
            var key = PrimaryKey.ToHashSet(StringComparer.Ordinal);
            var columns = Columns.OrderBy(c => c.Position).Select(c =>
            {
                // SQLite reports no identity flag, so a single-column INTEGER primary key is
                // treated as identity; a two-column INTEGER key is not.
                var identity = c.Identity || (provider == "sqlite" && PrimaryKey.Count == 1
                    && key.Contains(c.Name) && string.Equals(c.Type, "INTEGER", StringComparison.OrdinalIgnoreCase));
                // Primary key columns are reported as non-nullable even when the catalogue says
                // otherwise.
                return new ColumnInfo(c.Name, c.Type, c.Nullable && !key.Contains(c.Name), key.Contains(c.Name), identity);
            }).ToList();

            var foreignKeys = ForeignKeys.Select(rows =>
            {
                // The first row carries the constraint name and the target; a missing referenced
                // schema defaults to the object's own schema.
                var first = rows[0];
                var refSchema = first.ReferencedSchema ?? Schema;
                var refTable = first.ReferencedTable ?? "";
                var referencedColumns = rows.Select(r => r.ReferencedColumn).ToList();
                // When the catalogue leaves a referenced column unknown, fall back to the
                // referenced table's primary key.
                if (referencedColumns.Any(r => r is null) && all.TryGetValue((refSchema, refTable), out var target))
                    referencedColumns = target.PrimaryKey.Cast<string?>().ToList();
                // If the target table was not found, unknown referenced columns become empty
                // strings.
                return new ForeignKeyInfo(first.Constraint, [.. rows.Select(r => r.Column)],
                    refSchema, refTable, [.. referencedColumns.Select(r => r ?? "")]);
            }).ToList();

            return new DbObjectInfo(Schema, Name, Kind, columns, foreignKeys);
        }
    }
}
