/*
 * Immutable records describe a database object by schema, name and kind, with its columns and
 * their nullability, primary-key and identity flags, and foreign keys that point at another
 * schema-qualified table's columns.
 */
using System.Collections.Generic;

namespace RunThat.Database
{
    public sealed record ColumnInfo(
        string Name,
        string Type,
        bool Nullable,
        bool PrimaryKey,
        bool Identity
    );

    public sealed record ForeignKeyInfo(
        string Name,
        IReadOnlyList<string> Columns,
        string ReferencedSchema,
        string ReferencedTable,
        IReadOnlyList<string> ReferencedColumns
    );

    public sealed record DbObjectInfo(
        string Schema,
        string Name,
        DbObjectKind Kind,
        IReadOnlyList<ColumnInfo> Columns,
        IReadOnlyList<ForeignKeyInfo> ForeignKeys
    )
    {
        /// <summary>
        /// Joins the parts with a dot and adds no quoting or escaping, so Schema "dbo" and Name
        /// "Users" give "dbo.Users".
        /// </summary>
        public string FullName => $"{Schema}.{Name}";
    }
}
