/*
 * Immutable records holding a table snapshot: its schema, name, kind and columns, plus optional
 * foreign keys that pair the table's column names with a referenced table's columns.
 */
namespace RunThat.Engine;

/// <summary>
/// ForeignKeys defaults to null rather than an empty list, so callers need a null check before
/// reading it.
/// </summary>
public sealed record SnapshotTable(
    string Schema,
    string Name,
    string Kind,
    IReadOnlyList<SnapshotColumn> Columns,
    IReadOnlyList<SnapshotForeignKey>? ForeignKeys = null);

public sealed record SnapshotColumn(
    string Name,
    string Type,
    string ClrType,
    bool Nullable = false,
    bool PrimaryKey = false,
    bool Identity = false);

public sealed record SnapshotForeignKey(
    string? Name,
    IReadOnlyList<string> Columns,
    string? ReferencedSchema,
    string ReferencedTable,
    IReadOnlyList<string> ReferencedColumns);
