/*
 * Serves the read-only MCP tools, which let an agent list scripts, read one with its content hash
 * and lock, check that it can run, search package feeds, see which feed a package maps to, and
 * inspect saved database connections and their schemas. Each tool passes its body as a delegate to
 * the shared ToolRunner's Invoke, along with the tool name and a short argument, and the body
 * returns plain text. The runner's Folders resolves and displays paths, and Engine(writer) does
 * the checking and feed mapping. Async package and database calls are waited on synchronously
 * inside those delegates.
 */
using System.ComponentModel;
using System.Text;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using RunThat.Database;
using RunThat.Engine;

namespace RunThat.Mcp;

/// <summary>The tools that only read, so an agent can look around and check a script before editing it.</summary>
[McpServerToolType]
public sealed class ReadTools
{
    /// <summary>
    /// The runner comes in through the constructor and every tool goes through it, so this class
    /// holds no other state.
    /// </summary>
    private readonly ToolRunner _runner;
    /// <summary>
    /// Cap passed to EnumerateScripts; list_scripts notes when it has been reached.
    /// </summary>
    private const int MaxScriptsListed = 500;
    /// <summary>
    /// Cap on the objects describe_database lists before it suggests passing a schema.
    /// </summary>
    private const int MaxObjectsListed = 1000;

    public ReadTools(ToolRunner runner) => _runner = runner;

    [McpServerTool(Name = "list_scripts", Title = "List scripts", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Lists the C# scripts in the folders this server can use, with each script's pinned packages and whether it's locked. Paths are relative and can be passed to the other tools.")]
    public Task<CallToolResult> ListScripts(CancellationToken cancellationToken)
        => _runner.Invoke("list_scripts", null, () =>
        {
            var text = new StringBuilder();
            text.AppendLine($"Folders: {string.Join(", ", _runner.Folders.Roots)}");

            // The list is built from the enumeration itself, so the count is kept here instead of
            // being asked for up front.
            var count = 0;
            foreach (var path in _runner.Folders.EnumerateScripts(MaxScriptsListed))
            {
                count++;
                text.AppendLine(Describe(path));
            }

            // Once the count reaches the cap, the list may be incomplete; a folder set with
            // exactly 500 scripts also gets the "first 500" note.
            if (count == 0)
            {
                text.AppendLine("No .cs scripts found.");
            }
            else if (count >= MaxScriptsListed)
            {
                text.AppendLine($"(first {MaxScriptsListed} scripts shown)");
            }

            return text.ToString();
        }, cancellationToken);

    [McpServerTool(Name = "read_script", Title = "Read a script", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Returns a script's code, its lock file and the hash of its current content (pass it as expected_hash to save_script). Passwords, tokens and keys are shown as [redacted].")]
    public Task<CallToolResult> ReadScript(
        [Description("Path of the script, relative to the first folder or absolute.")] string path,
        CancellationToken cancellationToken)
        => _runner.Invoke("read_script", path, () =>
        {
            // The path is resolved against the folders before any file access, and the reads below
            // use only the full path that comes back.
            var full = _runner.Folders.Resolve(path, mustExist: true, extension: ".cs");
            // The hash is computed on the raw bytes, not the decoded text, so encoding details
            // such as a byte-order mark are part of it.
            var bytes = File.ReadAllBytes(full);
            var code = File.ReadAllText(full);

            var text = new StringBuilder();
            text.AppendLine($"hash: {ScriptHash.Of(bytes)} (pass this as expected_hash to save_script)");
            // Comparing the redacted text with the original only detects whether any values match
            // what the Redactor hides; when one does, the note warns that saving the shown text
            // back would overwrite those values.
            if (Redactor.Redact(code) != code)
            {
                text.AppendLine("note: some values below are shown as [redacted], so save_script can't save this script (it would overwrite them). Edit it with your own file tools, or move the secrets out of the script.");
            }

            text.AppendLine($"── {_runner.Folders.Display(full)} ──");
            text.AppendLine(code.TrimEnd());

            // A lock file next to the script is shown in full. With no lock file, the hint appears
            // only when the script also has no embedded lock, because an exported copy carries its
            // lock inside the code.
            var lockPath = ProjectGenerator.LockFilePathFor(full);
            text.AppendLine();
            if (File.Exists(lockPath))
            {
                text.AppendLine($"── {_runner.Folders.Display(lockPath)} ──");
                text.AppendLine(File.ReadAllText(lockPath).TrimEnd());
            }
            else if (EmbeddedLock.Read(File.ReadAllText(full)) is null)
            {
                text.AppendLine("(no lock file yet: lock_script creates one)");
            }

            return text.ToString();
        }, cancellationToken);

    [McpServerTool(Name = "check_script", Title = "Check a script", ReadOnly = true, OpenWorld = true)]
    [Description("Checks this machine can run a script exactly as locked: directives, lock, .NET runtime, package restore from the feeds, and compiling. Returns one ok or FAIL line per step. Doesn't run the script.")]
    public Task<CallToolResult> CheckScript(
        [Description("Path of the script.")] string path,
        [Description("For an exported copy: the source script, to check the copy is still up to date.")] string? source = null,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("check_script", path, () =>
        {
            // The optional source is resolved by the same rules, so both paths must exist and be
            // .cs files before the check starts.
            var full = _runner.Folders.Resolve(path, mustExist: true, extension: ".cs");
            var sourceFull = source is null ? null : _runner.Folders.Resolve(source, mustExist: true, extension: ".cs");
            var output = new StringWriter();
            // The engine writes its ok and FAIL lines to this writer, and the captured text is the
            // tool's result.
            _runner.Engine(output).Check(full, sourceFull);
            return output.ToString();
        }, cancellationToken);

    [McpServerTool(Name = "search_packages", Title = "Search NuGet packages", ReadOnly = true, OpenWorld = true)]
    [Description("Searches the package feeds a script restores from (its nearest nuget.config, with packageSourceMapping applied) and returns each package's id, latest version, feed, downloads and description. Use package_info to see every version, then add_package with an exact version.")]
    public Task<CallToolResult> SearchPackages(
        [Description("Search words, for example 'json' or 'Polly'.")] string query,
        [Description("How many results to return (1 to 20).")] int take = 10,
        [Description("Include prerelease versions.")] bool prerelease = false,
        [Description("A script whose feeds to search. By default, the first folder's nuget.config applies.")] string? script = null,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("search_packages", query, () =>
        {
            // take is clamped to the 1 to 20 range, so take=50 asks for 20 results and take=0 asks
            // for 1.
            var results = PackageSearch.Search(query, FeedFolder(script), prerelease, take: Math.Clamp(take, 1, 20));
            return PackageSearchText.Search(results);
        }, cancellationToken);

    [McpServerTool(Name = "package_info", Title = "Show a NuGet package's versions", ReadOnly = true, OpenWorld = true)]
    [Description("Lists every version of a package on a script's feeds, newest first, marking prerelease, deprecated and vulnerable ones, and shows one version's dependencies by target framework, license and advisories. Pick an exact version from it for add_package.")]
    public Task<CallToolResult> PackageInfo(
        [Description("The package id, for example 'Newtonsoft.Json'.")] string id,
        [Description("The version to describe. By default, the newest stable one.")] string? version = null,
        [Description("A script whose feeds to read. By default, the first folder's nuget.config applies.")] string? script = null,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("package_info", id, () =>
        {
            // The async lookup is waited on synchronously because the delegate returns a string;
            // the token is passed so cancelling stops the lookup.
            var info = PackageSearch.InfoAsync(id, FeedFolder(script), version, cancellationToken).GetAwaiter().GetResult();
            return PackageSearchText.Info(info);
        }, cancellationToken);

    [McpServerTool(Name = "which_feed", Title = "Which feed a package comes from", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Says which of a script's feeds a package may be restored from under its packageSourceMapping, the pattern that decided it, and why. An empty list means restore will fail for that package; fix it with map_package.")]
    public Task<CallToolResult> WhichFeed(
        [Description("Path of the script.")] string script,
        [Description("The package id, for example 'Newtonsoft.Json'.")] string id,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("which_feed", script + " " + id, () =>
        {
            // The engine gets TextWriter.Null because only the returned value is used. The result
            // is formatted as "Id: feedA, feedB (pattern \"X\")", or "Id: no feed" when the list
            // is empty, followed by the reason on its own line.
            var result = _runner.Engine(TextWriter.Null).WhichSource(_runner.Folders.Resolve(script, mustExist: true, extension: ".cs"), id);
            return $"{result.Id}: {(result.Feeds.Count == 0 ? "no feed" : string.Join(", ", result.Feeds))}{(result.Rule is { } rule ? $" (pattern \"{rule}\")" : "")}{Environment.NewLine}{result.Reason}";
        }, cancellationToken);

    /// <summary>
    /// With no script, the first folder is used; otherwise it is the script's own directory, so the
    /// nuget.config nearest that script decides the feeds.
    /// </summary>
    private string FeedFolder(string? script)
        => script is null ? _runner.Folders.Roots[0] : Path.GetDirectoryName(_runner.Folders.Resolve(script, mustExist: true, extension: ".cs"))!;

    [McpServerTool(Name = "list_connections", Title = "List database connections", ReadOnly = true, Idempotent = true, OpenWorld = false)]
    [Description("Lists the named database connections saved on this machine: each one's name and kind of database, never its connection string. A script uses one by declaring '#:connection Name' at the top, pinning the database's driver package, and opening it with 'await Db.Name.OpenAsync()' (or, with '#:connection Name efcore' and the EF Core provider, 'Db.Name.CreateContext()'). describe_database shows its tables and columns.")]
    public Task<CallToolResult> ListConnections(CancellationToken cancellationToken)
        => _runner.Invoke("list_connections", null, () =>
        {
            // Only each connection's name and provider are read here, and only those are printed.
            var connections = _runner.Engine(TextWriter.Null).Connections.List();
            if (connections.Count == 0)
            {
                return "No connections are saved on this machine. The user adds one with `runthat connection add <name> --provider <kind>`; a script can also get one from a RUNTHAT_CONNECTION_<NAME> environment variable.";
            }

            var text = new StringBuilder();
            foreach (var c in connections)
            {
                text.AppendLine($"- {c.Name} · {c.Provider}");
            }
            text.AppendLine("Declare one in a script with `#:connection <name>`. Connection strings are never shown.");
            return text.ToString();
        }, cancellationToken);

    [McpServerTool(Name = "describe_database", Title = "Describe a database", ReadOnly = true, Idempotent = true, OpenWorld = true)]
    [Description("Lists the tables, views, procedures and functions of one of this machine's named connections (see list_connections), or, with 'table', that table's columns, keys and a C# record for its rows. Reads only the database's catalog, never its data, and never shows the connection string. The schema is cached; pass refresh=true after the database changes.")]
    public Task<CallToolResult> DescribeDatabase(
        [Description("The connection's name, as in '#:connection Sales'.")] string connection,
        [Description("A table or view, as name or schema.name, to show its columns and a C# record for it.")] string? table = null,
        [Description("Only this schema (SQL Server or PostgreSQL schema, MySQL database, Oracle user).")] string? schema = null,
        [Description("Read the schema from the database again instead of the cache.")] bool refresh = false,
        [Description("A script that uses this connection with '#:connection Name efcore': also lists its EF Core model's DbSets, entity classes, properties and navigations, as the script must name them.")] string? script = null,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("describe_database", connection, () =>
        {
            // A new DatabaseService is built for each call from the settings' workspace; refresh
            // tells it whether to skip its cached schema.
            var database = new DatabaseService(_runner.Settings.Workspace);
            var result = database.SchemaAsync(connection, schema, refresh, null, cancellationToken).GetAwaiter().GetResult();

            var text = new StringBuilder();
            // The header shows connection, provider, server version and load time, and adds
            // "(cached)" when the schema did not come fresh from the database.
            text.AppendLine($"{result.Connection} · {result.Provider} · server {result.ServerVersion} · loaded {result.LoadedAt:yyyy-MM-dd HH:mm}{(result.Cached ? " (cached)" : "")}");

            // The EF Core model text goes right after the header and comes before either the table
            // detail or the object list.
            if (script is not null)
            {
                text.Append(DescribeModel(_runner.Folders.Resolve(script, mustExist: true, extension: ".cs"), result.Connection));
            }

            // With a table the method returns from inside this branch, so the object list below is
            // not printed.
            if (table is not null)
            {
                var found = RecordWriter.Find(result, table);
                text.AppendLine($"{found.Kind.ToString().ToLowerInvariant()} {found.FullName}");
                foreach (var column in found.Columns)
                {
                    // Notes keep a fixed order of primary key, identity, then nullability, giving
                    // for example "- Id: int (primary key, identity, not null)".
                    var notes = new List<string>();
                    if (column.PrimaryKey) notes.Add("primary key");
                    if (column.Identity) notes.Add("identity");
                    notes.Add(column.Nullable ? "null" : "not null");
                    text.AppendLine($"- {column.Name}: {column.Type} ({string.Join(", ", notes)})");
                }
                foreach (var key in found.ForeignKeys)
                {
                    text.AppendLine($"- foreign key {key.Name}: ({string.Join(", ", key.Columns)}) -> {key.ReferencedSchema}.{key.ReferencedTable}({string.Join(", ", key.ReferencedColumns)})");
                }
                text.AppendLine();
                text.AppendLine("C# record for Dapper:");
                text.AppendLine(RecordWriter.Write(found, result.Provider));
                // The connection is named through TypedConnections.IdentifierFor, which gives the
                // member name the script uses on Db, not the raw connection name.
                text.AppendLine($"In a script: `#:connection {result.Connection}`, then `await using var db = await Db.{TypedConnections.IdentifierFor(result.Connection)}.OpenAsync();`. Open one connection per parallel task.");
                text.AppendLine($"For EF Core instead: `#:connection {result.Connection} efcore` plus the EF Core provider package, then `await using var db = Db.{TypedConnections.IdentifierFor(result.Connection)}.CreateContext();` (one per task). Pass script to see the model's names.");
                return text.ToString();
            }

            // The objects are copied to a list so the total can be printed before the capped
            // listing.
            var objects = result.Objects.ToList();
            text.AppendLine($"{objects.Count} objects. Pass table to see one's columns.");
            foreach (var found in objects.Take(MaxObjectsListed))
            {
                // Objects without columns show only name and kind. Otherwise up to 12 column names
                // are listed, and an object with 15 columns shows 12 names followed by ", … (15
                // columns)".
                text.AppendLine(found.Columns.Count == 0
                    ? $"- {found.FullName} · {found.Kind.ToString().ToLowerInvariant()}"
                    : $"- {found.FullName} · {found.Kind.ToString().ToLowerInvariant()} · {string.Join(", ", found.Columns.Take(12).Select(c => c.Name))}{(found.Columns.Count > 12 ? $", … ({found.Columns.Count} columns)" : "")}");
            }
            // The total line above already gave the full count; this note appears only when
            // objects were left out.
            if (objects.Count > MaxObjectsListed)
            {
                text.AppendLine($"(first {MaxObjectsListed} shown: pass schema to narrow it down)");
            }

            return text.ToString();
        }, cancellationToken);

    /// <summary>
    /// Builds the EF Core part of describe_database, and each result ends in a newline so it can be
    /// appended after the header. It matches the connection case-insensitively but then uses the
    /// script's own spelling for the mode, snapshot and identifier lookups. It returns a hint when
    /// the script doesn't use the connection, uses it as a plain connection, or has no model for it
    /// in the snapshot.
    /// </summary>
    private static string DescribeModel(string scriptPath, string connection)
    {
        var script = ScriptParser.ParseFile(scriptPath);
        var fileName = Path.GetFileName(scriptPath);

        var named = script.Connections.FirstOrDefault(c => string.Equals(c, connection, StringComparison.OrdinalIgnoreCase));
        if (named is null)
        {
            return $"{fileName} doesn't use {connection}. Add `#:connection {connection} efcore` for an EF Core model.{Environment.NewLine}";
        }
        if (script.ModeOf(named) != ConnectionMode.EfCore)
        {
            return $"{fileName} uses {connection} as a plain connection (Db.{TypedConnections.IdentifierFor(named)}.OpenAsync()). Add efcore to its #:connection line for an EF Core model.{Environment.NewLine}";
        }

        // The snapshot's file name is used in the messages and its full path to read it.
        var snapshotName = Path.GetFileName(SchemaSnapshot.PathFor(scriptPath));
        var snapshotPath = SchemaSnapshot.PathFor(scriptPath);
        SnapshotConnection? model = null;
        if (File.Exists(snapshotPath))
        {
            // TryGetValue leaves model null when the snapshot has no entry for this connection,
            // which leads to the same hint as a missing snapshot file.
            SchemaSnapshot.Parse(File.ReadAllText(snapshotPath), snapshotName).Connections.TryGetValue(named, out model);
        }
        if (model is null)
        {
            return $"{fileName} uses {connection} with EF Core, but {snapshotName} has no model for it yet. Call save_model to pick its tables, or lock_script to take every table and view (up to 100).{Environment.NewLine}";
        }

        var text = new StringBuilder();
        text.AppendLine($"EF Core model in {snapshotName} ({model.Tables.Count} tables and views). In {fileName}: `await using var db = Db.{TypedConnections.IdentifierFor(named)}.CreateContext();`, "
            + $"one context per task (Db.{TypedConnections.IdentifierFor(named)}.SelectAsync(items, (db, item) => ...) gives each item its own). Entity types are in namespace {EfModelWriter.NamespaceFor(TypedConnections.IdentifierFor(named))}. "
            + "Use AsNoTracking() for read-only queries.");
        foreach (var line in EfModelWriter.Describe(TypedConnections.IdentifierFor(named), model)) text.AppendLine(line);
        return text.ToString();
    }

    /// <summary>
    /// Builds list_scripts' one-line summary of a script: lock state, pinned packages, connections
    /// and a count of directive errors.
    /// </summary>
    private string Describe(string path)
    {
        var display = _runner.Folders.Display(path);
        try
        {
            var code = File.ReadAllText(path);
            var script = ScriptParser.Parse(path, code);
            var packages = script.Packages.Count == 0
                ? "no packages"
                : string.Join(", ", script.Packages.Select(p => p.Id + "@" + p.Version));
            // An embedded lock takes precedence, so an exported copy counts as "exported copy"
            // even if a lock file also sits next to it.
            var locked = EmbeddedLock.Read(code) is not null ? "exported copy (lock inside)"
                : File.Exists(ProjectGenerator.LockFilePathFor(path)) ? "locked"
                : "not locked";
            // Directive errors don't stop the summary; only their count is shown.
            var errors = script.HasErrors ? $" · {script.Errors.Count} directive error(s)" : "";
            var connections = script.Connections.Count == 0 ? "" : " · connections: " + string.Join(", ", script.Connections);
            return $"- {display} · {locked} · {packages}{connections}{errors}";
        }
        catch (RunThatException exception)
        {
            // A RunThatException becomes a one-line entry carrying the first line of its message,
            // so one bad script doesn't fail the whole list; other exceptions are not caught here.
            return $"- {display} · {exception.Message.Split('\n')[0]}";
        }
    }
}
