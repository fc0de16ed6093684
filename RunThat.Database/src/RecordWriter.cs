/*
 * Looks up a table or view in a loaded DatabaseSchema and renders it as the source text of a C#
 * record. Find keeps only tables and views, then matches the given name against each object's full
 * or bare name, first exactly and then ignoring case. Write builds each property name with
 * Identifier and each type with CSharpType. CSharpType hands the provider string to BaseType's
 * per-engine mapping and appends '?' for nullable columns. Write also puts hint comments into the
 * generated text. The class holds no state.
 */
namespace RunThat.Database;

using System.Text;
using RunThat.Engine;

/// <summary>
/// Turns a table into a C# record: 20 lines you'd otherwise hand-write for every query
/// and get wrong against the column types. One record per table, because a missing
/// property is the commonest mapping error and one record per query means twenty that
/// drift apart.
/// </summary>
public static class RecordWriter
{
    /// <summary>
    /// Finds `table` as written on the command line. Exact case first, then case-insensitive,
    /// matching how every SQL engine treats unquoted names; errs on too many matches rather than
    /// guessing, because a wrong record is wrong in a quiet, confident way.
    /// </summary>
    public static DbObjectInfo Find(DatabaseSchema schema, string table)
    {
        // Other object kinds are never returned, even when their name matches exactly.
        var candidates = (from o in schema.Objects
                          where o.Kind is DbObjectKind.Table or DbObjectKind.View
                          select o).ToList();

        // The exact pass runs first so that it wins over a looser ambiguity: with dbo.Orders and
        // sales.orders, input "orders" matches only sales.orders on the ordinal pass.
        foreach (var comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
        {
            // Each object is tested once, so one that matches on both FullName and Name still
            // counts as a single match.
            var matches = (from o in candidates
                           where string.Equals(o.FullName, table, comparison)
                                 || string.Equals(o.Name, table, comparison)
                           select o).ToList();
            if (matches.Count == 1) return matches[0];
            // Ambiguity on the ordinal pass throws at once; the case-insensitive pass is not
            // tried.
            if (matches.Count > 1)
            {
                var names = string.Join(", ", matches.Select(m => m.FullName));
                throw new RunThatException(
                    $"'{table}' matches {names}. Give the schema too, for example {matches[0].FullName}.");
            }
        }

        // Reached only when both passes find nothing.
        throw new RunThatException(
            $"{schema.Connection} has no table or view named '{table}'. " +
            $"See them with `runthat db schema {schema.Connection}`, or add --refresh if it's new.");
    }

    public static string Write(DbObjectInfo table, string provider)
    {
        // The record is named from the bare table name, without its schema.
        string name = Identifier(table.Name);
        var builder = new StringBuilder();

        var columns = (from c in table.Columns
                       let identifier = Identifier(c.Name)
                       let property = identifier == name ? identifier + "Value" : identifier
                       let type = CSharpType(c, provider)
                       select (column: c, property, type)).ToList();

        // Underscores are stripped and case is ignored, so order_id to OrderId is not flagged.
        // "unit price" to UnitPrice is flagged, and so is any Value-suffixed property.
        var renamed = (from p in columns
                       where !string.Equals(p.property.Replace("_", ""), p.column.Name.Replace("_", ""),
                           StringComparison.OrdinalIgnoreCase)
                       select p).ToList();

        builder.AppendLine($"/// <summary>A row of {table.FullName} ({table.Kind.ToString().ToLowerInvariant()}).</summary>");
        // The Dapper hint is written once, if any column name has an underscore.
        if (columns.Any(p => p.column.Name.Contains('_')))
        {
            builder.AppendLine("// Dapper matches order_id to OrderId when you set: Dapper.DefaultTypeMap.MatchNamesWithUnderscores = true;");
        }
        foreach (var item in renamed)
        {
            builder.AppendLine($"// Column \"{item.column.Name}\" isn't a C# name: select it AS {item.property}.");
        }
        builder.AppendLine($"public sealed record {name}");
        builder.AppendLine("{");
        foreach (var (column, property, type) in columns)
        {
            // The raw database type always leads the trailing comment, so every property line
            // carries at least that note.
            var notes = new List<string> { column.Type };
            if (column.PrimaryKey) notes.Add("primary key");
            if (column.Identity) notes.Add("identity");
            // Only the first foreign key that includes the column is named, even if the column
            // belongs to several.
            var reference = table.ForeignKeys.FirstOrDefault(f => f.Columns.Contains(column.Name));
            if (reference is not null) notes.Add("references " + reference.ReferencedSchema + "." + reference.ReferencedTable);

            // Only non-nullable string and byte[] get initializers. A nullable column's type is
            // "string?" or "byte[]?" and so matches neither.
            var initial = type == "string" ? " = \"\";" : type == "byte[]" ? " = [];" : "";
            builder.AppendLine($"    public {type} {property} {{ get; init; }}{initial} // {string.Join(", ", notes)}");
        }
        builder.AppendLine("}");
        return builder.ToString();
    }

    /// <summary>
    /// A property name from a column name. Letters and digits are kept, and a letter
    /// after any other character becomes a capital: so order_id is OrderId and
    /// payment_method is PaymentMethod.
    /// </summary>
    public static string Identifier(string name)
    {
        var builder = new StringBuilder();
        bool upper = true;
        foreach (char c in name)
        {
            // Separators are dropped and force the next kept character to upper case; other
            // letters keep their case, so orderID becomes OrderID.
            if (!char.IsLetterOrDigit(c)) { upper = true; continue; }
            builder.Append(upper ? char.ToUpperInvariant(c) : c);
            upper = false;
        }
        // A C# identifier can't start with a digit or be empty: "2nd place" becomes "_2ndPlace"
        // and "___" becomes "_".
        if (builder.Length == 0 || char.IsDigit(builder[0])) builder.Insert(0, '_');
        return builder.ToString();
    }

    /// <summary>
    /// The C# type a column holds. Nullability comes from the column, because a record
    /// that says an int is missing when it is might as well say nothing.
    /// </summary>
    public static string CSharpType(ColumnInfo column, string provider)
    {
        string type = BaseType(column.Type, provider);
        // The '?' is added to every base type, including "object", which gives "object?".
        return column.Nullable ? type + "?" : type;
    }

    private static string BaseType(string type, string provider)
    {
        // The lower form is kept for checks on the whole type (unsigned, tinyint(1), time zone).
        // The bare form drops length and precision, so "NVARCHAR(50)" becomes "nvarchar".
        string lower = type.Trim().ToLowerInvariant();
        string bare = lower.Split('(')[0].Trim();

        // Provider keys are compared exactly and in lower case; any other value falls through to
        // "object".
        switch (provider)
        {
            case "sqlserver":
                return bare switch
                {
                    "bit" => "bool",
                    "tinyint" => "byte",
                    "smallint" => "short",
                    "int" => "int",
                    "bigint" => "long",
                    "decimal" or "numeric" or "money" or "smallmoney" => "decimal",
                    "float" => "double",
                    "real" => "float",
                    "date" or "datetime" or "datetime2" or "smalldatetime" => "DateTime",
                    "datetimeoffset" => "DateTimeOffset",
                    "time" => "TimeSpan",
                    "uniqueidentifier" => "Guid",
                    "binary" or "varbinary" or "image" or "timestamp" or "rowversion" => "byte[]",
                    "char" or "nchar" or "varchar" or "nvarchar" or "text" or "ntext" or "xml" or "sysname"
                        => "string",
                    _ => "object",
                };

            case "postgresql":
            {
                // Arrays recurse on the element type: "integer[]" maps "integer" to "int" and
                // returns "int[]".
                if (lower.EndsWith("[]", StringComparison.Ordinal))
                {
                    return BaseType(type.Trim()[..^2], provider).TrimEnd('?') + "[]";
                }
                return bare switch
                {
                    "boolean" => "bool",
                    "smallint" => "short",
                    "integer" => "int",
                    "bigint" => "long",
                    "numeric" or "money" => "decimal",
                    "real" => "float",
                    "double precision" => "double",
                    "date" or "timestamp without time zone" or "timestamp with time zone" => "DateTime",
                    "interval" or "time without time zone" => "TimeSpan",
                    "time with time zone" => "DateTimeOffset",
                    "uuid" => "Guid",
                    "bytea" => "byte[]",
                    "character varying" or "character" or "text" or "varchar" or "char" or "name" or "citext"
                        or "json" or "jsonb" or "xml" => "string",
                    _ => "object",
                };
            }

            case "mysql":
            {
                // Because bare already stops at '(', "bigint(20) unsigned" yields word "bigint",
                // and the unsigned check on lower gives "ulong".
                string word = bare.Split(' ')[0];
                // Arms are tried in order, so the tinyint(1) guard has to come before the plain
                // tinyint arm or it would never be reached.
                return word switch
                {
                    "bool" or "boolean" => "bool",
                    "tinyint" when lower.StartsWith("tinyint(1)", StringComparison.Ordinal) => "bool",
                    "tinyint" => lower.Contains("unsigned") ? "byte" : "sbyte",
                    "smallint" => lower.Contains("unsigned") ? "ushort" : "short",
                    "mediumint" or "int" or "integer" => lower.Contains("unsigned") ? "uint" : "int",
                    "bigint" => lower.Contains("unsigned") ? "ulong" : "long",
                    "decimal" or "numeric" => "decimal",
                    "float" => "float",
                    "double" or "real" => "double",
                    "date" or "datetime" or "timestamp" => "DateTime",
                    "time" => "TimeSpan",
                    "year" => "int",
                    "bit" => "ulong",
                    "blob" or "tinyblob" or "mediumblob" or "longblob" or "binary" or "varbinary" => "byte[]",
                    "char" or "varchar" or "text" or "tinytext" or "mediumtext" or "longtext" or "enum" or "set" or "json"
                        => "string",
                    _ => "object",
                };
            }

            case "sqlite":
            {
                // Checks run in order and the first hit wins. "INTEGER" maps to long and
                // "VARCHAR(10)" to string, but "FLOATING POINT" also maps to long because it
                // contains "int".
                if (lower.Contains("int")) return "long";
                if (lower.Contains("char") || lower.Contains("clob") || lower.Contains("text")) return "string";
                // An empty declared type maps to object; any other type containing "blob" maps to
                // byte[].
                if (lower.Length == 0 || lower.Contains("blob")) return lower.Length == 0 ? "object" : "byte[]";
                if (lower.Contains("real") || lower.Contains("floa") || lower.Contains("doub")) return "double";
                if (lower.Contains("bool")) return "bool";
                if (lower.Contains("date") || lower.Contains("time")) return "DateTime";
                // Anything unmatched, such as "NUMERIC" or "MONEY", maps to decimal.
                return "decimal";
            }

            case "oracle":
            {
                switch (bare)
                {
                    case "number":
                        // NUMBER's precision and scale decide the integer width, so it is passed
                        // on with its parentheses.
                        return NumberType(lower);
                    case "integer" or "int" or "smallint":
                        return "decimal";
                    case "float" or "binary_double":
                        return "double";
                    case "binary_float":
                        return "float";
                    case "date":
                        return "DateTime";
                    case "raw" or "blob" or "long raw":
                        return "byte[]";
                    case "char" or "varchar2" or "nchar" or "nvarchar2" or "clob" or "nclob" or "long" or "rowid":
                        return "string";
                    default:
                        // Timestamps come in forms like "timestamp(6) with time zone", so a prefix
                        // test on bare is used instead of exact arms.
                        if (bare.StartsWith("timestamp", StringComparison.Ordinal))
                            return lower.Contains("time zone") ? "DateTimeOffset" : "DateTime";
                        if (bare.StartsWith("interval day", StringComparison.Ordinal)) return "TimeSpan";
                        return "object";
                }
            }

            default:
                return "object";
        }
    }

    private static string NumberType(string type)
    {
        // "number(10,2)" gives parts 10 and 2, has a nonzero scale and so stays decimal. Plain
        // "number" and "number(*,0)" fail to parse and also give decimal.
        var precision = type.Contains('(') ? type[(type.IndexOf('(') + 1)..].TrimEnd(')') : "";
        var parts = precision.Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length >= 1 && int.TryParse(parts[0], out int digits))
        {
            // A missing scale or a scale of "0" counts as whole. For example, 4 digits map to
            // short, 9 to int, 18 to long, and 19 to decimal.
            bool whole = parts.Length == 1 || parts[1] == "0";
            if (whole) return digits <= 4 ? "short" : digits <= 9 ? "int" : digits <= 18 ? "long" : "decimal";
        }
        return "decimal";
    }
}
