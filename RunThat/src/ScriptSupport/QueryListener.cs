/*
 * Records each database command a script runs as a pair of JSON "query" events on the results
 * channel: a start event and an end event that share an id taken from ResultsChannel.NextQueryId.
 * Start must be called once, and it attaches two capture paths. One is an ActivityListener for the
 * named sources, which tags each kept activity with a Pending holding its id so that OnStopped can
 * pair the two events. The other is a DiagnosticListener observer for SqlClient, which pairs its
 * before events with its after or error events through a dictionary keyed by operation id. Both
 * paths write through WriteStart and WriteEnd, and each subscription is handed to
 * ResultsChannel.Subscribe.
 */
using System.Diagnostics;
using System.Reflection;

namespace RunThat.ScriptSupport;

/// <summary>
/// Captures every SQL statement the script runs. The providers that ARE activity sources get a listener on their activity source;
/// SqlClient-family providers fire the same events as diagnostic-source events. Events go to the results channel.
/// </summary>
internal static class QueryListener
{
    /// <summary>
    /// Source names are compared ordinally and case-sensitively, so an ActivitySource with any
    /// other name is not heard by the activity path.
    /// </summary>
    private static readonly string[] Sources = ["Npgsql", "MySqlConnector", "Microsoft.Data.SqlClient", "Oracle.ManagedDataAccess.Core", "Microsoft.Data.Sqlite"];

    public static void Start()
    {
        // Sampling with AllDataAndRecorded asks the sources to create and fill in activities, so
        // their tags are available to OnStarted and OnStopped.
        var listener = new ActivityListener
        {
            ShouldListenTo = source => Sources.Contains(source.Name, StringComparer.Ordinal),
            Sample = static (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded,
            ActivityStarted = OnStarted,
            ActivityStopped = OnStopped,
        };
        ActivitySource.AddActivityListener(listener);
        ResultsChannel.Subscribe(listener);
        // AllListeners reports every DiagnosticListener to
        // SqlClientObserver.OnNext(DiagnosticListener), which subscribes only to the one named
        // "SqlClientDiagnosticListener".
        ResultsChannel.Subscribe(DiagnosticListener.AllListeners.Subscribe(new SqlClientObserver()));
    }

    /// <summary>
    /// Returns the first tag among the names whose string value is non-empty, so newer tag names
    /// can be listed before older ones; for example, Tag(a, "db.query.text", "db.statement") falls
    /// back to db.statement when db.query.text is missing or empty.
    /// </summary>
    private static string? Tag(Activity activity, params string[] names)
    {
        foreach (var name in names)
        {
            var value = activity.GetTagItem(name)?.ToString();
            if (value is { Length: > 0 }) { return value; }
        }

        return null;
    }

    private static string? Statement(Activity a) => Tag(a, "db.query.text", "db.statement");

    /// <summary>Keep queries and commands; drop the open/connect/close lifecycle activities.</summary>
    private static bool IsQuery(Activity a)
    {
        var name = a.OperationName;
        // The containment test drops any operation whose name includes "connect" anywhere, not
        // only those that start with it.
        return !name.StartsWith("Open", StringComparison.OrdinalIgnoreCase)
            && !name.StartsWith("CONNECT", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("connect", StringComparison.OrdinalIgnoreCase)
            && !name.StartsWith("Close", StringComparison.OrdinalIgnoreCase);
    }

    private static void OnStarted(Activity activity)
    {
        if (!IsQuery(activity)) { return; }

        var id = ResultsChannel.NextQueryId();
        // This custom property is the only link from start to stop; OnStopped ignores activities
        // without it, so filtered lifecycle activities never produce an end event.
        activity.SetCustomProperty("runthat.query", new Pending { Id = id });
        // The system falls back to the source's own name when neither db.system tag is set.
        WriteStart(id, Tag(activity, "db.system.name", "db.system") ?? activity.Source.Name, Tag(activity, "db.namespace", "db.name"), Tag(activity, "server.address", "net.peer.name"), Statement(activity));
    }

    private static void OnStopped(Activity activity)
    {
        if (activity.GetCustomProperty("runthat.query") is not Pending pending) { return; }

        // long.TryParse fails on a null or non-numeric tag, and in that case rows is written as
        // null.
        var rowsTag = Tag(activity, "db.response.returned_rows", "db.rows_affected");
        // An error status that has no description is reported as "failed".
        var error = activity.Status == ActivityStatusCode.Error ? activity.StatusDescription ?? "failed" : null;
        WriteEnd(pending.Id, activity.Duration.TotalMilliseconds, long.TryParse(rowsTag, out var r) ? r : null, error, Statement(activity), Tag(activity, "db.namespace", "db.name"));
    }

    /// <summary>
    /// Statements are capped at 4000 characters; a 5000-character statement becomes its first 4000
    /// characters followed by "…".
    /// </summary>
    private static string Cut(string sql) => sql.Length <= 4000 ? sql : sql.Substring(0, 4000) + "…";

    private sealed class Pending { public required int Id; }

    private sealed class SqlClientObserver : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
    {
        /// <summary>
        /// Maps the SqlClient OperationId to the query id and its Stopwatch start timestamp; every
        /// access happens under a lock on the dictionary itself.
        /// </summary>
        private readonly Dictionary<Guid, (int id, long started)> _running = new();

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "SqlClientDiagnosticListener") { ResultsChannel.Subscribe(listener.Subscribe(this)); }
        }

        public void OnNext(KeyValuePair<string, object?> e)
        {
            if (e.Value is null) { return; }
            try
            {
                if (e.Key.EndsWith("WriteCommandBefore", StringComparison.Ordinal))
                {
                    // A before event without a Guid OperationId or a DbCommand is skipped
                    // entirely, so no id is taken and nothing is recorded.
                    if (Read(e.Value, "OperationId") is not Guid opId) { return; }
                    if (Read(e.Value, "Command") is not System.Data.Common.DbCommand command) { return; }

                    var id = ResultsChannel.NextQueryId();
                    lock (_running) { _running[opId] = (id, Stopwatch.GetTimestamp()); }
                    WriteStart(id, "mssql", command.Connection?.Database, command.Connection?.DataSource, command.CommandText ?? "");
                }
                else if (e.Key.EndsWith("WriteCommandAfter", StringComparison.Ordinal) || e.Key.EndsWith("WriteCommandError", StringComparison.Ordinal))
                {
                    if (Read(e.Value, "OperationId") is not Guid opId) { return; }
                    (int id, long started) pending;
                    // An after or error event with no recorded before event is dropped, so no end
                    // event is written without a matching start.
                    lock (_running) { if (!_running.Remove(opId, out pending)) { return; } }

                    var error = e.Key.EndsWith("Error", StringComparison.Ordinal) ? Read(e.Value, "Exception") as Exception : null;
                    // The SqlClient path reports no row count and no SQL at the end; the error is
                    // the exception message, or "failed" when an error event carries none.
                    WriteEnd(pending.id, Stopwatch.GetElapsedTime(pending.started).TotalMilliseconds, null, error?.Message ?? (e.Key.EndsWith("Error", StringComparison.Ordinal) ? "failed" : null));
                }
            }
            catch { /* best effort: query capture never breaks the script */ }
        }

        /// <summary>
        /// Reads a public property by name through reflection; a missing property yields null,
        /// which the pattern checks above then reject.
        /// </summary>
        private static object? Read(object payload, string property) => payload.GetType().GetProperty(property)?.GetValue(payload);

        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }

    // -- events to the results channel --

    internal static void WriteStart(int id, string system, string? database, string? server, string? sql)
    {
        // The elapsed time and the script line are taken here, before the Write callback, so the
        // stack walk sees the code that issued the command.
        var at = ResultsChannel.Elapsed;
        var line = ScriptLine();
        ResultsChannel.Write(w =>
        {
            w.WriteString("type", "query");
            w.WriteString("phase", "start");
            w.WriteNumber("id", id);
            w.WriteNumber("atMs", at);
            w.WriteString("system", system);
            if (database is null) { w.WriteNull("database"); } else { w.WriteString("database", database); }
            if (server is null) { w.WriteNull("server"); } else { w.WriteString("server", server); }
            if (sql is null) { w.WriteNull("sql"); } else { w.WriteString("sql", Cut(sql)); }
            if (line is { } l) { w.WriteNumber("line", l); } else { w.WriteNull("line"); }
        });
    }

    internal static void WriteEnd(int id, double durationMs, long? rows, string? error, string? sql = null, string? database = null)
    {
        ResultsChannel.Write(w =>
        {
            w.WriteString("type", "query");
            w.WriteString("phase", "end");
            w.WriteNumber("id", id);
            w.WriteNumber("atMs", ResultsChannel.Elapsed);
            // Durations are rounded to one decimal; for example, 12.345 ms is written as 12.3.
            w.WriteNumber("durationMs", Math.Round(durationMs, 1));
            if (rows is { } r) { w.WriteNumber("rows", r); } else { w.WriteNull("rows"); }
            if (error is null) { w.WriteNull("error"); } else { w.WriteString("error", error); }
            if (sql is null) { w.WriteNull("sql"); } else { w.WriteString("sql", Cut(sql)); }
            if (database is null) { w.WriteNull("database"); } else { w.WriteString("database", database); }
        });
    }

    /// <summary>The script line that ran this: the top frame of the stack that lives in the script assembly, skipping the support files.</summary>
    private static int? ScriptLine()
    {
        // Any failure while walking the stack is swallowed, and the line is then written as null.
        try
        {
            var script = Assembly.GetEntryAssembly();
            // skipFrames: 1 leaves out ScriptLine itself. Frames are skipped when they come from
            // another assembly, lack a file or line, or belong to the listed support files or a
            // .g.cs file. The first frame that remains supplies the line.
            foreach (var frame in new StackTrace(skipFrames: 1, fNeedFileInfo: true).GetFrames())
            {
                if (frame.GetMethod()?.Module.Assembly != script) { continue; }
                var file = frame.GetFileName();
                if (string.IsNullOrEmpty(file) || frame.GetFileLineNumber() <= 0) { continue; }
                var name = Path.GetFileName(file);
                if (name is "Dump.cs" or "DbConnectionSource.cs" or "DbContextSource.cs" or "Connections.cs" || name.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase)) { continue; }
                return frame.GetFileLineNumber();
            }
        }
        catch { }
        return null;
    }
}
