using System.Collections;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace RunThat.ScriptSupport;

/// <summary>
/// The tabular rendering engine behind the <c>.Dump()</c> extension.
/// <para>
/// The formatter is reflective over runtime types by design. That breadth is
/// the point: it handles any dictionary, sequence, ADO.NET result, object or
/// plain value. <c>Format</c> turns one object into a human-readable table.
/// When the results channel is active, the <i>same</i> extracted table is
/// written to the results file too (see <c>WriteDump</c>), so the terminal
/// and the tab never disagree.
/// </para>
/// </summary>
public static class Dumper
{
    /// <summary>
    /// At most this many rows are read from a lazy sequence: enough to see the
    /// shape of a result set without materializing an unbounded query.
    /// </summary>
    public const int MaxRows = 1000;

    /// <summary>
    /// Table cells are ellipsized past this width in the console rendering;
    /// the results channel carries the full value.
    /// </summary>
    public const int MaxCellWidth = 60;

    /// <summary>
    /// A sentinel marker for keys that are absent from a string-keyed row. It
    /// renders as empty in the console and as null on the wire, which
    /// distinguishes "missing" from "null".
    /// </summary>
    internal sealed class Missing
    {
        /// <summary>
        /// Missing is a single shared instance. Callers test for it with a type check, never by
        /// equality.
        /// </summary>
        public static readonly Missing Value = new();
        private Missing() { }
    }

    /// <summary>
    /// <c>.Dump()</c> for every type. It extracts a table from the value's
    /// runtime type and renders it as plain text, returning the string for
    /// the extension to write. It never throws for formatting reasons: a cell
    /// that cannot be described reads as its type name.
    /// </summary>
    public static string Format(object? value, string? title = null)
        => Render(Read(value), title);

    internal static string Render(DumpTable table, string? title)
    {
        StringBuilder sb = new();
        if (!string.IsNullOrEmpty(title))
        {
            sb.Append("── ").Append(title).Append(" ──").AppendLine();
        }

        // A value dump prints the full text, untruncated, with no column header or row footer.
        if (table.Kind == "value")
        {
            sb.AppendLine(Cell(table.Value, truncate: false));
        }
        else
        {
            List<string[]> rows = table.Rows
                .Select(r => r.Select(c => c is Missing ? "" : Cell(c)).ToArray())
                .ToList();
            AppendTable(sb,
                table.Columns.Select(c => c.Name).ToArray(),
                rows,
                table.Columns.Select(c => c.Numeric).ToArray());
            if (table.IsSequence)
            {
                // The footer appears only for sequences. A truncated result shows the cap, not a
                // count.
                sb.Append(table.More
                    ? $"(first {MaxRows} rows shown)"
                    : $"({rows.Count} {(rows.Count == 1 ? "row" : "rows")})")
                  .AppendLine();
            }
        }

        sb.AppendLine();
        return sb.ToString();
    }

    // -------------------------------------------------------------------------
    // Extraction: runtime value → (columns, rows). The conventions apply in
    // this order:
    //   - null or a scalar → one value
    //   - a result-set reader or DataTable → row tables
    //   - a string-keyed mapping or another dictionary → a key/value table
    //   - a sequence → a one-column table of scalars, a table built from
    //     records, the union of string-keyed rows, or a table of the
    //     elements' properties
    //   - a lone object → a two-column Property/Value table
    //   - anything without readable properties → one value
    // -------------------------------------------------------------------------

    internal static DumpTable Read(object? value)
    {
        // Null and simple values (strings, numbers, dates, ...) render as a
        // single value.
        if (value is null || IsSimple(value.GetType()))
        {
            return new DumpTable { Kind = "value", Columns = [], Rows = [], Value = value };
        }

        if (value is DbDataReader reader)
        {
            return ReadReader(reader);
        }

        if (value is DataTable table)
        {
            // A DataTable is read through its own reader, so it gets the same columns, nulls and
            // row cap as a database result.
            return ReadReader(table.CreateDataReader());
        }

        // Mappings are also enumerable of their pairs, so read them before
        // the sequence branch.
        if (StringKeyed(value) is { } map)
        {
            return KeyValueTable(map.Select(p => (p.Key, p.Value)));
        }

        if (value is IDictionary dictionary)
        {
            // Non-string keys are shown as their full cell text, not truncated, since Render
            // truncates the row later anyway.
            return KeyValueTable(Entries(dictionary)
                .Select(e => (Cell(e.Key, false), e.Value)));
        }

        if (value is IEnumerable sequence)
        {
            return ReadSequence(sequence);
        }

        PropertyInfo[] properties = ReadableProperties(value.GetType());
        return properties.Length == 0
            ? new DumpTable { Kind = "value", Columns = [], Rows = [], Value = value }
            : new DumpTable
              {
                  Kind = "object",
                  Columns =
                  [
                      new DumpColumn("Property", "string", false),
                      new DumpColumn("Value", "string", false),
                  ],
                  Rows = properties.Select(p => new object?[] { p.Name, ReadProperty(p, value) }).ToList(),
              };
    }

    private static DumpTable KeyValueTable(IEnumerable<(string Key, object? Value)> entries)
    {
        List<object?[]> rows = new();
        foreach ((var key, var entryValue) in entries)
        {
            // This stops at MaxRows like the other readers. There is no More flag here, and the
            // table's kind is object, so no row-count footer is printed.
            if (rows.Count == MaxRows)
            {
                break;
            }

            rows.Add([key, entryValue]);
        }

        return new DumpTable
        {
            Kind = "object",
            Columns =
            [
                new DumpColumn("Key", "string", false),
                new DumpColumn("Value", "string", false),
            ],
            Rows = rows,
        };
    }

    /// <summary>
    /// Mappings with string keys: a sequence of
    /// <c>KeyValuePair&lt;string, object&gt;</c>, or an <c>IDictionary</c>
    /// whose keys are all strings.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, object?>>? StringKeyed(object value)
    {
        switch (value)
        {
            case IEnumerable<KeyValuePair<string, object?>> typed:
                return typed;
            // Enumerable.All is true for an empty dictionary, so an empty IDictionary is treated
            // as string-keyed and yields an empty Key/Value table.
            case IDictionary dictionary when dictionary.Keys.Cast<object?>().All(k => k is string):
                return Entries(dictionary).Select(e => new KeyValuePair<string, object?>((string)e.Key, e.Value));
            default:
                return null;
        }
    }

    /// <summary>
    /// A dictionary's entries through its own dictionary enumerator: a generic dictionary's plain
    /// enumeration yields its key/value pairs boxed, not <c>DictionaryEntry</c>.
    /// </summary>
    private static IEnumerable<DictionaryEntry> Entries(IDictionary dictionary)
    {
        IDictionaryEnumerator entries = dictionary.GetEnumerator();
        while (entries.MoveNext())
        {
            yield return entries.Entry;
        }
    }

    private static DumpTable ReadSequence(IEnumerable sequence)
    {
        List<object?> items = new();
        var more = false;
        foreach (var item in sequence)
        {
            // This pulls element MaxRows + 1 from the sequence only to learn that more exist. The
            // element is dropped and More is set.
            if (items.Count == MaxRows)
            {
                more = true;
                break;
            }

            items.Add(item);
        }

        // The first non-null element decides the table's shape for every row. When the sequence is
        // empty or all null, this gives a single Value column typed object.
        var first = items.FirstOrDefault(i => i is not null);
        if (first is null || IsSimple(first.GetType()))
        {
            return new DumpTable
            {
                Kind = "table",
                IsSequence = true,
                More = more,
                Columns = [new DumpColumn("Value", TypeName(first?.GetType() ?? typeof(object)), first is not null && IsNumeric(first.GetType()))],
                Rows = items.Select(i => new object?[] { i }).ToList(),
            };
        }

        if (first is IDataRecord)
        {
            return ReadRecords(items.OfType<IDataRecord>(), more);
        }

        if (StringKeyed(first) is not null)
        {
            // Union of keys across rows, in first-seen order.
            List<string> names = new();
            HashSet<string> seen = new();
            List<Dictionary<string, object?>> rows = new();
            foreach (var item in items)
            {
                Dictionary<string, object?> row = new();
                if (item is not null && StringKeyed(item) is { } map)
                {
                    foreach ((var key, var rowValue) in map)
                    {
                        row[key] = rowValue;
                        // HashSet.Add is false for a repeat key, so names keeps first-seen order
                        // with no duplicates.
                        if (seen.Add(key))
                        {
                            names.Add(key);
                        }
                    }
                }

                rows.Add(row);
            }

            DumpColumn[] columns = names.Select(n =>
            {
                // A column's type comes from its first non-null value in any row. A column that is
                // null everywhere is typed object and not numeric.
                var sample = rows.Select(r => r.GetValueOrDefault(n)).FirstOrDefault(v => v is not null);
                return new DumpColumn(n, sample is null ? "object" : TypeName(sample.GetType()),
                    sample is not null && IsNumeric(sample.GetType()));
            }).ToArray();
            return new DumpTable
            {
                Kind = "table",
                IsSequence = true,
                More = more,
                Columns = columns,
                Rows = rows.Select(r => names.Select(n => r.TryGetValue(n, out var v) ? v : Missing.Value).ToArray()).ToList(),
            };
        }

        // A class, record, or struct: its public readable properties are the
        // columns.
        PropertyInfo[] properties = ReadableProperties(first.GetType());
        return new DumpTable
        {
            Kind = "table",
            IsSequence = true,
            More = more,
            Columns = properties.Select(p => new DumpColumn(p.Name, TypeName(p.PropertyType), IsNumeric(p.PropertyType))).ToArray(),
            Rows = items.Select(item => properties.Select(p => item is null ? null : ReadProperty(p, item)).ToArray()).ToList(),
        };
    }

    private static DumpTable ReadReader(DbDataReader reader)
    {
        DumpColumn[] columns = Enumerable.Range(0, reader.FieldCount)
            .Select(i => ReaderColumn(reader, i)).ToArray();
        List<object?[]> rows = new();
        var more = false;
        while (reader.Read())
        {
            // The row past the limit has already been consumed by Read() when this check runs. Its
            // only effect is to set More, so More means at least one row was left unread.
            if (rows.Count == MaxRows)
            {
                more = true;
                break;
            }

            rows.Add(Enumerable.Range(0, reader.FieldCount)
                .Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
        }

        return new DumpTable { Kind = "table", IsSequence = true, More = more, Columns = columns, Rows = rows };
    }

    private static DumpTable ReadRecords(IEnumerable<IDataRecord> records, bool more)
    {
        DumpColumn[]? columns = null;
        List<object?[]> rows = new();
        foreach (IDataRecord record in records)
        {
            // Columns are taken from the first record only. Later records are assumed to share its
            // field count, and with no records there are no columns.
            columns ??= Enumerable.Range(0, record.FieldCount).Select(i => ReaderColumn(record, i)).ToArray();
            rows.Add(Enumerable.Range(0, record.FieldCount)
                .Select(i => record.IsDBNull(i) ? null : record.GetValue(i)).ToArray());
        }

        return new DumpTable { Kind = "table", IsSequence = true, More = more, Columns = columns ?? [], Rows = rows };
    }

    private static DumpColumn ReaderColumn(IDataRecord record, int i)
    {
        Type? type = null;
        string? sqlType = null;
        // Some providers throw for field metadata. A missing CLR type falls back to object and a
        // missing SQL type name falls back to the CLR name.
        try { type = record.GetFieldType(i); } catch { /* native type unknown */ }
        try { sqlType = record.GetDataTypeName(i); } catch { /* driver-specific */ }
        // The driver's SQL type name wins over the CLR name. Numeric alignment still follows the
        // CLR type only.
        return new DumpColumn(record.GetName(i),
            string.IsNullOrEmpty(sqlType) ? TypeName(type ?? typeof(object)) : sqlType,
            type is not null && IsNumeric(type));
    }

    // -------------------------------------------------------------------------
    // Plain console rendering: headers and string cells are left-aligned,
    // numeric cells are right-aligned, columns are separated by two spaces,
    // and each line is trimmed with TrimEnd so a left-aligned last column
    // never leaves trailing padding.
    // -------------------------------------------------------------------------

    private static void AppendTable(StringBuilder sb, string[] headers, List<string[]> rows, bool[] rightAlign)
    {
        // A column is as wide as its header or its longest cell, whichever is larger. With no rows
        // the headers alone set the widths.
        var widths = headers.Select((h, i) => Math.Max(h.Length,
            rows.Count == 0 ? 0 : rows.Max(r => r[i].Length))).ToArray();
        Line(headers, header: true);
        sb.Append(string.Join("  ", widths.Select(w => new string('-', w)))).AppendLine();
        foreach (var row in rows)
        {
            Line(row, header: false);
        }

        void Line(string[] cells, bool header)
        {
            // Headers are always left-aligned, even over a right-aligned numeric column.
            var rendered = cells.Select((c, i) =>
                rightAlign[i] && !header ? c.PadLeft(widths[i]) : c.PadRight(widths[i]));
            sb.Append(string.Join("  ", rendered).TrimEnd()).AppendLine();
        }
    }

    // -------------------------------------------------------------------------
    // Cell rendering and type metadata
    // -------------------------------------------------------------------------

    /// <summary>A value rendered for a table cell: null as "null", invariant-culture formattables, strings unquoted.</summary>
    public static string Cell(object? value, bool truncate = true)
    {
        // Formattable values use the invariant culture, so the console and the wire show the same
        // digits on any machine locale.
        var text = value switch
        {
            null => "null",
            string s => s,
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            ICollection c when !HasOwnToString(value.GetType()) => $"[{c.Count} items]",
            IEnumerable when !HasOwnToString(value.GetType()) => "[…]",
            _ => HasOwnToString(value.GetType()) ? value.ToString() ?? "" : value.GetType().Name,
        };
        // Removing CR first turns a CRLF into a single space, so every row stays on one console
        // line.
        text = text.Replace("\r", "").Replace('\n', ' ');
        // Cut to 59 characters plus the ellipsis, so a long cell takes exactly MaxCellWidth (60)
        // columns. Untruncated text is returned unchanged.
        return truncate && text.Length > MaxCellWidth ? text[..(MaxCellWidth - 1)] + "…" : text;
    }

    private static PropertyInfo[] ReadableProperties(Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && p.Name != "EqualityContract")
            .ToArray();

    private static object? ReadProperty(PropertyInfo property, object target)
    {
        // Reflection wraps getter exceptions in TargetInvocationException, so the inner message is
        // the one that names the real failure. A throwing getter becomes a text cell instead of
        // aborting the whole dump.
        try { return property.GetValue(target); }
        catch (Exception ex) { return "<error: " + (ex.InnerException ?? ex).Message + ">"; }
    }

    /// <summary>
    /// This is true when any type other than object declares the parameterless ToString. Structs
    /// count because ValueType overrides it.
    /// </summary>
    private static bool HasOwnToString(Type type)
        => type.GetMethod(nameof(ToString), Type.EmptyTypes)?.DeclaringType != typeof(object);

    internal static bool IsSimple(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
            || type == typeof(Guid) || type == typeof(Uri)
            || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan)
            || type == typeof(DateOnly) || type == typeof(TimeOnly);
    }

    internal static bool IsNumeric(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
            || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte)
            || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
    }

    /// <summary>
    /// C#-style type name, such as <c>int</c>, <c>bool</c>, <c>DateTime</c>,
    /// <c>Result&lt;string&gt;</c> or <c>int?</c>. Anonymous types collapse
    /// to <c>anonymous</c>.
    /// </summary>
    public static string TypeName(Type type)
    {
        Type? underlying = Nullable.GetUnderlyingType(type);
        if (underlying is not null)
        {
            // Nullable<int> renders as "int?". Arrays below recurse the same way, so int?[]
            // becomes "int?[]".
            return TypeName(underlying) + "?";
        }

        if (type.IsArray)
        {
            return TypeName(type.GetElementType()!) + "[]";
        }

        var primitive = Type.GetTypeCode(type) switch
        {
            TypeCode.Int32 => "int",
            TypeCode.Int64 => "long",
            TypeCode.Int16 => "short",
            TypeCode.Byte => "byte",
            TypeCode.UInt32 => "uint",
            TypeCode.UInt64 => "ulong",
            TypeCode.UInt16 => "ushort",
            TypeCode.SByte => "sbyte",
            TypeCode.Single => "float",
            TypeCode.Double => "double",
            TypeCode.Decimal => "decimal",
            TypeCode.Boolean => "bool",
            TypeCode.String => "string",
            TypeCode.Char => "char",
            _ => null,
        };
        if (primitive is not null)
        {
            return primitive;
        }

        if (type == typeof(object))
        {
            return "object";
        }

        // Anonymous types are recognized by their generated type name only.
        if (type.Name.Contains("AnonymousType", StringComparison.Ordinal))
        {
            return "anonymous";
        }

        if (!type.IsGenericType)
        {
            return type.Name;
        }

        var args = type.GetGenericArguments().Select(TypeName);
        // ValueTuple<int, string> renders as "(int, string)". Other generics drop the arity
        // suffix, so List`1 of int becomes "List<int>"; a type nested in a generic one has none.
        return type.FullName?.StartsWith("System.ValueTuple`", StringComparison.Ordinal) == true
            ? "(" + string.Join(", ", args) + ")"
            : type.Name.Split('`')[0] + "<" + string.Join(", ", args) + ">";
    }
}

/// <summary>
/// The wire channel behind the monitor's <c>RESULTS</c> tab. When the host
/// launches a script with <c>RUNTHAT_RESULTS_FILE</c> set, this type appends
/// NDJSON events to that file, one per line. The tab can read results as
/// soon as the user's process writes them:
/// <para>
/// <c>{"type":"start","version":N,"startedAt":"ISO-8601"}</c> is the first line.
/// </para>
/// <para>
/// <c>{"type":"dump","atMs":N,"title":…,"line":N,"valueType":…,"kind":…,…}</c>
/// comes from <c>.Dump()</c>. Its cells are typed JSON (numbers, booleans,
/// date strings, null), and text cells are capped at 4 000 characters.
/// </para>
/// <para>
/// <c>{"type":"query",…}</c> carries SQL intercepted by the query listener.
/// </para>
/// <para>
/// The writer opens the file with shared access and appends whole lines
/// under a lock, so concurrent writers never interleave partial lines. The
/// host reads the file during the run. All failures are swallowed, because a
/// broken channel must not affect the script.
/// </para>
/// </summary>
internal static class ResultsChannel
{
    /// <summary>Channel format version written in the <c>start</c> event.</summary>
    public const int Version = 1;

    /// <summary>The environment variable through which the host names the results file.</summary>
    public const string Variable = "RUNTHAT_RESULTS_FILE";

    /// <summary>
    /// Result cells are bounded on the wire, so a large blob cell cannot
    /// balloon every event.
    /// </summary>
    public const int MaxCellLength = 4000;

    private static readonly object Gate = new();
    private static readonly Stopwatch Clock = new();
    private static StreamWriter? _writer;
    private static int _nextQuery;

#if RUNTHAT_SCRIPT
    /// <summary>Starts the channel once, as the script's process starts; runthat's own process never compiles this.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void StartWithScript() => StartFromEnvironment();
#endif

    /// <summary>
    /// Starts the channel when the host named a results file through the
    /// environment variable.
    /// </summary>
    internal static void StartFromEnvironment()
    {
        var path = Environment.GetEnvironmentVariable(Variable);
        if (!string.IsNullOrWhiteSpace(path))
        {
            Start(path);
        }
    }

    /// <summary>True when the write side is open, that is, a results file was supplied and opened.</summary>
    public static bool Active => _writer is not null;

    /// <summary>
    /// Opens the file, writes the <c>start</c> event and then starts the
    /// query listener. The method is idempotent and failure-tolerant: an
    /// unwritable path simply leaves the channel off. The shared open mode
    /// lets this process write to a file the host created, while the host
    /// keeps reading it.
    /// </summary>
    public static void Start(string path)
    {
        lock (Gate)
        {
            // A second Start is a no-op while a writer is open.
            if (_writer is not null)
            {
                return;
            }

            try
            {
                // Append keeps any lines already in the file. Omitting the UTF-8 BOM keeps the
                // first line parseable as JSON, and AutoFlush lets the host see each event right
                // away.
                _writer = new StreamWriter(
                    new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false))
                {
                    AutoFlush = true,
                };
            }
            catch
            {
                return;
            }

            // This restarts the clock so that every atMs is relative to this start event.
            Clock.Restart();
            Write(w =>
            {
                w.WriteString("type", "start");
                w.WriteNumber("version", Version);
                w.WriteString("startedAt", DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture));
            });
        }

        // The listener starts after the lock is released. If it fails, the file channel stays open
        // and only query events are missing.
        try
        {
            QueryListener.Start();
        }
        catch
        {
            // query interception is best-effort like everything here
        }
    }

    /// <summary>Detaches the listener subscriptions and closes the file. Idempotent.</summary>
    public static void Stop()
    {
        lock (Gate)
        {
            foreach (IDisposable subscription in Subscriptions)
            {
                subscription.Dispose();
            }

            // Clearing the list makes a second Stop dispose nothing.
            Subscriptions.Clear();
            _writer?.Dispose();
            // Clearing the field makes Active false and lets a later Start open a file again.
            _writer = null;
        }
    }

    // The query listener registers its subscriptions here. Stop releases them
    // deterministically instead of leaving them until the process exits.
    private static readonly List<IDisposable> Subscriptions = new();

    /// <summary>Tracks a listener subscription so that <c>Stop</c> releases it.</summary>
    internal static void Subscribe(IDisposable subscription)
    {
        lock (Gate)
        {
            Subscriptions.Add(subscription);
        }
    }

    /// <summary>Milliseconds since <c>Start</c>, rounded to 0.1 ms; the <c>atMs</c> of every event.</summary>
    internal static double Elapsed => Math.Round(Clock.Elapsed.TotalMilliseconds, 1);

    /// <summary>The next process-wide, 1-based query id.</summary>
    internal static int NextQueryId() => Interlocked.Increment(ref _nextQuery);

    /// <summary>
    /// Appends one NDJSON line atomically under the lock. It does nothing
    /// while the channel is off and never throws.
    /// </summary>
    internal static void Write(Action<Utf8JsonWriter> body)
    {
        // This unlocked read is only a fast exit. The write below re-checks under the lock with ?.
        // because Stop may null the writer in between.
        if (_writer is null)
        {
            return;
        }

        try
        {
            using MemoryStream stream = new();
            // Disposing the JSON writer flushes it. The buffer has to be complete before ToArray
            // reads it.
            using (Utf8JsonWriter writer = new(stream))
            {
                writer.WriteStartObject();
                body(writer);
                writer.WriteEndObject();
            }

            // The line is serialized outside the lock, so the lock is held only while one finished
            // line is appended.
            var line = Encoding.UTF8.GetString(stream.ToArray());
            lock (Gate)
            {
                // WriteLine appends the NDJSON separator, and AutoFlush pushes each line to the
                // file as soon as it is written.
                _writer?.WriteLine(line);
            }
        }
        catch
        {
            // the channel must never affect the script
        }
    }

    /// <summary>
    /// Writes one <c>.Dump()</c> event. The caller passes the same extracted
    /// table that the console rendering uses, so the tab shows the console's
    /// own values, typed as JSON.
    /// </summary>
    internal static void WriteDump(DumpTable table, string? title, int line, Type declared)
    {
        if (_writer is null)
        {
            return;
        }

        Write(w =>
        {
            w.WriteString("type", "dump");
            w.WriteNumber("atMs", Elapsed);
            if (title is null)
            {
                w.WriteNull("title");
            }
            else
            {
                w.WriteString("title", title);
            }

            // Zero or a negative line number is written as null.
            if (line > 0)
            {
                w.WriteNumber("line", line);
            }
            else
            {
                w.WriteNull("line");
            }

            // Tables carry no Value, so their valueType comes from the declared type. A single
            // value reports its runtime type.
            w.WriteString("valueType", Dumper.TypeName(table.Value?.GetType() ?? declared));
            w.WriteString("kind", table.Kind);
            if (table.Kind == "value")
            {
                w.WritePropertyName("value");
                WriteCell(w, table.Value);
                // This return only ends this body. Write still closes the object.
                return;
            }

            w.WriteStartArray("columns");
            foreach (DumpColumn column in table.Columns)
            {
                w.WriteStartObject();
                w.WriteString("name", column.Name);
                w.WriteString("type", column.Type);
                w.WriteBoolean("numeric", column.Numeric);
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteStartArray("rows");
            foreach (object?[] row in table.Rows)
            {
                w.WriteStartArray();
                foreach (var cell in row)
                {
                    WriteCell(w, cell);
                }

                w.WriteEndArray();
            }

            w.WriteEndArray();
            // rowCount counts the rows carried, so it is at most MaxRows. truncated says whether
            // more existed.
            w.WriteNumber("rowCount", table.Rows.Count);
            w.WriteBoolean("truncated", table.More);
        });
    }

    /// <summary>
    /// Writes a typed JSON cell:
    /// <para>
    /// Integers, finite doubles and finite floats are written as JSON numbers.
    /// Decimals are written raw from their invariant string, so no precision
    /// is lost.
    /// </para>
    /// <para>
    /// DateTimes become <c>yyyy-MM-dd</c> text. The time is added when it is
    /// not midnight, and milliseconds are added when they are not zero.
    /// </para>
    /// <para>
    /// Everything else is written as its console cell text, capped at 4 000
    /// characters.
    /// </para>
    /// </summary>
    internal static void WriteCell(Utf8JsonWriter w, object? value)
    {
        switch (value)
        {
            case null:
                w.WriteNullValue();
                return;
            // Missing keys become JSON null, matching the blank console cell.
            case Dumper.Missing:
                w.WriteNullValue();
                return;
            case bool b:
                w.WriteBooleanValue(b);
                return;
            // Every one of these types fits in a long without loss. ulong is handled separately
            // because it can exceed long.
            case int or long or short or byte or uint or ushort or sbyte:
                w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return;
            case ulong u:
                w.WriteNumberValue(u);
                return;
            case decimal d:
                // The decimal is written as its exact invariant text, not through double.
                // Validation is still on, so a malformed token throws and Write drops the line.
                w.WriteRawValue(d.ToString(CultureInfo.InvariantCulture), skipInputValidation: false);
                return;
            // NaN and infinities have no JSON number form. They fall through to the default and
            // are sent as their text.
            case double d when double.IsFinite(d):
                w.WriteNumberValue(d);
                return;
            case float f when float.IsFinite(f):
                w.WriteNumberValue(f);
                return;
            // Midnight values show the date only. Otherwise seconds are always shown and
            // milliseconds only when they are non-zero.
            case DateTime t:
                w.WriteStringValue(t.ToString(
                    t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd"
                        : t.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss"
                        : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                return;
            case DateTimeOffset o:
                w.WriteStringValue(o.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
                return;
            case DateOnly d:
                w.WriteStringValue(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                return;
            default:
                var text = Dumper.Cell(value, truncate: false);
                // Same cap as the console, but wider: 3 999 characters plus "…" makes 4 000, so a
                // capped cell is exactly MaxCellLength long.
                w.WriteStringValue(text.Length > MaxCellLength ? text[..(MaxCellLength - 1)] + "…" : text);
                return;
        }
    }
}
