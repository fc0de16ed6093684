/*
 * Exposes the MCP tools that run, debug, lock, export, publish, import and edit scripts and their
 * package feeds. Each tool method resolves its path through _runner.Folders, creates an engine
 * with a TextWriter that collects that engine's messages, calls one engine operation, and returns
 * text through _runner.Invoke together with the tool's name and a subject string. Every edit to a
 * script follows the same order: read the current script and lock, write the new text by renaming
 * a temp file, relock, and if Lock throws a RunThatException, restore both files before
 * rethrowing. Text from run_script and debug_script passes through MaskConnections before it is
 * returned, and the four feed tools share FeedChange.
 */
using System.ComponentModel;
using System.Text;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using RunThat.Database;
using RunThat.Engine;
using RunThat.Engine.Debugging;

// The tools that change things: run, lock, and scripts.

namespace RunThat.Mcp;

/// <summary>
/// The only field is the ToolRunner, and folders, settings and engines are all fetched from it on
/// each call, so the helpers below share nothing between tool calls except the files on disk.
/// </summary>
[McpServerToolType]
public sealed class ChangeTools(ToolRunner runner)
{
    private readonly ToolRunner _runner = runner;

    /// <summary>
    /// The reply is "Exit code: N", then any engine messages, then a "── output ──" marker, then
    /// the script's output. A timeout becomes a RunThatException whose message includes the partial
    /// output, first cut by Cap and then masked.
    /// </summary>
    [McpServerTool(Name = "run_script", Title = "Run a script", Destructive = true, OpenWorld = true)]
    [Description("Runs a locked script and returns its exit code and output, including Dump() tables. Always runs "
        + "frozen: exactly the versions in the lock, and an unlocked script is refused (use lock_script first). "
        + "Runs have a time limit and an output cap. This runs real code on the user's machine.")]
    public Task<CallToolResult> RunScript(
        [Description("Path of the script.")] string path,
        [Description("Arguments passed to the script.")] string[]? args = null,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("run_script", path, () =>
        {
            // The same full path is used both for the run and as the script whose connections
            // MaskConnections hides, so both apply to the same file.
            var full = _runner.Folders.Resolve(path, mustExist: true, extension: ".cs");
            var messages = new StringWriter();
            var output = new StringWriter();
            // MaxOutputChars limits the engine's output here and is also the length Cap uses on
            // partial output after a timeout.
            var limits = new RunLimits(_runner.Settings.RunTimeout, _runner.Settings.MaxOutputChars);

            // code is assigned only when Run returns; any exception other than a timeout
            // propagates to Invoke unchanged.
            int code;
            try
            {
                // frozen: true means the lock is the only source of versions. messages gets the
                // engine's own messages and output gets the script's, so the two are reported
                // apart below.
                code = _runner.Engine(messages).Run(full, args ?? [], frozen: true, output: output, limits: limits);
            }
            catch (RunThatTimeoutException ex)
            {
                // Return what the script managed to Dump, so a hang is still debuggable.
                throw new RunThatException(MaskConnections(full, ex.Message + Environment.NewLine +
                    "Output before it was stopped:" + Environment.NewLine + Cap(ex.PartialOutput)));
            }

            var text = new StringBuilder();
            text.AppendLine($"Exit code: {code}");
            // Trim drops a messages buffer that is empty or only whitespace, so no blank line
            // appears between the exit code and the marker.
            var info = messages.ToString().Trim();
            if (info.Length > 0) text.AppendLine(info);
            text.AppendLine("── output ──");
            // TrimEnd removes only trailing newlines, so indentation at the start of the first
            // output line is kept.
            text.Append(output.ToString().TrimEnd());
            // Connection strings in the script are replaced before anything reaches the model.
            return MaskConnections(full, text.ToString());
        }, cancellationToken);

    /// <summary>
    /// Arguments are checked before the engine is created, so invalid input never starts the
    /// debugger.
    /// </summary>
    [McpServerTool(Name = "debug_script", Title = "Debug a script", Destructive = true, OpenWorld = true)]
    [Description("Runs a locked script under the debugger (netcoredbg, downloaded on first use), stopping at each "
        + "breakpoint line to record the line, the call stack and the local variables, then going on. Returns JSON: "
        + "{version, exitCode, output, outputTruncated, breakpoints: [{line, verified, boundLine, message}], "
        + "hits: [{line, file, stack: [{name, file, line}], locals: [{name, type, value}]}], hitLimitReached, "
        + "error: null or {type, message, file, line, stack, locals} for an unhandled exception}. Always runs "
        + "frozen, like run_script, with the same time limit and output cap; values are cut to 1000 characters and "
        + "secrets are redacted. A line with no code binds to the next line that has some (see boundLine). "
        + "This runs real code on the user's machine.")]
    public Task<CallToolResult> DebugScript(
        [Description("Path of the script.")] string path,
        [Description("Line numbers in the script to stop at, for example [12, 30].")] int[] breakpoints,
        [Description("Arguments passed to the script.")] string[]? args = null,
        [Description("Stop recording after this many hits (default 50); the breakpoints are then removed and the "
            + "script runs on.")] int? max_hits = null,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("debug_script", path, () =>
        {
            var full = _runner.Folders.Resolve(path, mustExist: true, extension: ".cs");
            // A single bad entry rejects the whole list: [12, 0] is refused, not filtered down to
            // [12].
            if (breakpoints == null || breakpoints.Length == 0 || breakpoints.Any(l => l <= 0))
                throw new RunThatException("Pass breakpoints as line numbers in the script (1 or more), for example [12].");
            // A pattern on a nullable int is false for null, so leaving max_hits out uses the
            // default, while 0 or -3 is refused.
            if (max_hits is <= 0) throw new RunThatException("max_hits must be 1 or more.");
            // The hit limit comes first, then the same timeout and output cap that run_script
            // uses.
            var options = new DebugOptions(max_hits ?? DebugJson.DefaultMaxHits, null, _runner.Settings.RunTimeout, _runner.Settings.MaxOutputChars);
            DebugReport report;
            try
            {
                // The engine's messages go to TextWriter.Null, so everything the caller receives
                // comes from the report itself.
                report = _runner.Engine(TextWriter.Null)
                    .Debug(full, args ?? [], breakpoints, frozen: true, options: options);
            }
            catch (RunThatTimeoutException ex)
            {
                // Timeouts are handled the same way as in run_script, so both tools return partial
                // output in the same form.
                throw new RunThatException(MaskConnections(full, ex.Message + Environment.NewLine +
                    "Output before it was stopped:" + Environment.NewLine + Cap(ex.PartialOutput)));
            }
            // A with expression copies the report and replaces only Output, which is then masked a
            // second time as part of the serialized JSON.
            report = report with { Output = MaskConnections(full, report.Output) };
            // Values and the exception message go through the same connection-string masking as the output.
            return MaskConnections(full, DebugJson.Serialize(report));
        }, cancellationToken);

    /// <summary>
    /// Returns whatever the engine wrote while locking. Any failure propagates, and because this
    /// tool never edits the script, nothing needs to be restored.
    /// </summary>
    [McpServerTool(Name = "lock_script", Title = "Lock a script", Destructive = false, Idempotent = true,
        OpenWorld = true)]
    [Description("Resolves a script's pinned packages and writes its lock file (<script>.lock.json next to it), "
        + "recording every package with its content hash. Run this after changing #:package lines.")]
    public Task<CallToolResult> LockScript(
        [Description("Path of the script.")] string path,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("lock_script", path, () =>
        {
            var full = _runner.Folders.Resolve(path, mustExist: true, extension: ".cs");
            var output = new StringWriter();
            _runner.Engine(output).Lock(full);
            return output.ToString();
        }, cancellationToken);

    /// <summary>
    /// Parses the script, looks up the connection, reads its schema (possibly cached), builds a
    /// snapshot of the chosen tables, saves it next to the script, and then adds advice notes and
    /// the names the script can use.
    /// </summary>
    [McpServerTool(Name = "save_model", Title = "Save an EF Core model", Destructive = false, Idempotent = true,
        OpenWorld = true)]
    [Description("Saves the tables a script's EF Core connection ('#:connection Sales efcore') uses into "
        + "<script>.schema.json next to it, from this machine's cached schema (refresh=true reads the catalog "
        + "again). The script's Db.Sales.CreateContext() is built from that file, never from the database. Pick "
        + "the tables the script needs: EF builds its model from all of them at the start of every run. Without "
        + "tables it takes every table and view, up to 100. Commit the file with the script. Reads only the "
        + "catalog, never data.")]
    public Task<CallToolResult> SaveModel(
        [Description("Path of the script.")] string script,
        [Description("The connection's name, as in '#:connection Sales efcore'.")] string connection,
        [Description("Tables and views to include, as name or schema.name. Leave out for all of them (up to 100).")]
        string[]? tables = null,
        [Description("Only this schema (SQL Server or PostgreSQL schema, MySQL database, Oracle user). A MySQL "
            + "model needs one when the server has several.")] string? schema = null,
        [Description("Read the schema from the database again instead of the cache.")] bool refresh = false,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("save_model", script + " " + connection, () =>
        {
            var full = _runner.Folders.Resolve(script, mustExist: true, extension: ".cs");
            var parsed = ScriptParser.ParseFile(full);
            // A case-insensitive match takes the script's own spelling, so "sales" becomes
            // "Sales". If no connection matches, the name as passed is used.
            var name = parsed.Connections
                .FirstOrDefault(c => string.Equals(c, connection, StringComparison.OrdinalIgnoreCase)) ?? connection;
            var databases = new DatabaseService(_runner.Settings.Workspace);
            // If the script pins no provider for this connection, pinned stays null and
            // SchemaAsync receives null.
            parsed.ConnectionProviders.TryGetValue(name, out var pinned);
            // The async read is blocked on with GetAwaiter().GetResult(), so its exception comes
            // out directly rather than wrapped in an AggregateException.
            var read = databases.SchemaAsync(name, schema, refresh, pinned, cancellationToken).GetAwaiter().GetResult();
            // If tables is omitted, an empty list is passed and ModelSnapshots.From decides what
            // that selects.
            var snapshot = ModelSnapshots.From(read, tables ?? []);
            var path = ModelSnapshots.Save(full, name, snapshot);

            var text = new StringBuilder();
            // Tables are listed as schema.name, for example "dbo.Orders, dbo.Customers".
            text.AppendLine($"Saved the {name} model in {Path.GetFileName(path)}: " +
                string.Join(", ", snapshot.Tables.Select(t => t.Schema + "." + t.Name)) + ".");
            // This is only advice: the model file has already been saved whatever mode the script
            // uses for the connection.
            if (parsed.ModeOf(name) != ConnectionMode.EfCore)
                text.AppendLine($"Note: {Path.GetFileName(full)} doesn't use {name} with efcore yet. Change its "
                    + $"line to `#:connection {name} efcore`.");
            // The script compiles against that NuGet package, so it needs it pinned.
            var used = DatabaseProviders.Find(read.Provider);
            // A provider that DatabaseProviders.Find does not know gives null, and then no package
            // note is added.
            if (used != null && DatabaseProviders.EfCoreIn(parsed.Packages, used) == null)
                text.AppendLine($"Note: {Path.GetFileName(full)} has no EF Core provider for {used.DisplayName} "
                    + $"yet. Call add_package with {used.EfCore!.PackageId} {used.EfCore.RecommendedVersion}.");
            // The identifier derived from the connection name is the prefix under which Describe
            // lists the tables the script can reach.
            var identifier = TypedConnections.IdentifierFor(name);
            text.AppendLine("Names the script can use:");
            foreach (var line in EfModelWriter.Describe(identifier, snapshot)) text.AppendLine(line);
            return text.ToString();
        }, cancellationToken);

    /// <summary>
    /// Edits the script on disk, then locks it. If locking fails, the script text and the lock file
    /// are both restored to what they were before.
    /// </summary>
    [McpServerTool(Name = "add_package", Title = "Add a NuGet package", Destructive = false, OpenWorld = true)]
    [Description("Adds a pinned '#:package Id@Version' line to a script and relocks it. The version must be "
        + "exact (find one with search_packages). If the package can't be restored, the script is left unchanged.")]
    public Task<CallToolResult> AddPackage(
        [Description("Path of the script.")] string path,
        [Description("NuGet package id, for example Dapper.")] string id,
        [Description("Exact version, for example 2.1.35.")] string version,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("add_package", $"{path} {id}@{version}", () =>
        {
            var full = _runner.Folders.Resolve(path, mustExist: true, extension: ".cs");
            var source = File.ReadAllText(full);
            var lockFile = ProjectGenerator.LockFilePathFor(full);
            // null records that there was no lock, so a rollback deletes the new lock rather than
            // writing back an empty one.
            var lockBefore = File.Exists(lockFile) ? File.ReadAllText(lockFile) : null;

            // A script with an embedded lock block is an export, and it is refused before anything
            // is edited.
            if (EmbeddedLock.Read(source) != null)
                throw new RunThatException(Path.GetFileName(full) + " is an exported copy. Add the package to its "
                    + "source script instead.");

            // Apply the edit, lock, and put everything back if the NuGet restore fails.
            var updated = ScriptEditor.AddPackage(source, id, version);
            // Compared against the text read at the start: if the file changed in between, this
            // throws before writing, and the lock has not been touched.
            WriteIfUnchanged(full, source, updated);

            var output = new StringWriter();
            try
            {
                // Lock is given only the path, so the added line must already be on disk when it
                // runs.
                _runner.Engine(output).Lock(full);
            }
            catch (RunThatException)
            {
                // The rollback runs in reverse order: the script goes back to its original text,
                // then the lock is deleted or rewritten, and then throw rethrows the original
                // exception with its stack.
                WriteIfUnchanged(full, updated, source);
                if (lockBefore == null) File.Delete(lockFile);
                else File.WriteAllText(lockFile, lockBefore);
                throw;
            }

            // The message shows the trimmed id and version and the workspace-relative path,
            // followed by the lock output.
            return $"Added #:package {id.Trim()}@{version.Trim()} to {_runner.Folders.Display(full)}."
                + Environment.NewLine + output.ToString().Trim();
        }, cancellationToken);

    /// <summary>
    /// Works out the destination, checks it, and only then writes the export; the source script and
    /// its lock file are not modified.
    /// </summary>
    [McpServerTool(Name = "export_script", Title = "Export a single-file copy", Destructive = false,
        Idempotent = true, OpenWorld = true)]
    [Description("Writes a single-file copy of a locked script with its lock embedded at the end, for sharing "
        + "or deploying. The script and its lock file aren't changed. The copy runs anywhere with "
        + "'runthat run --frozen'.")]
    public Task<CallToolResult> ExportScript(
        [Description("Path of the script.")] string path,
        [Description("Where to write the copy: a folder or a .cs file inside the allowed folders. Defaults to "
            + "dist/<script>.cs next to the script.")] string? output = null,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("export_script", path, () =>
        {
            var full = _runner.Folders.Resolve(path, mustExist: true, extension: ".cs");
            // A relative output is taken from the first root, Roots[0]; null is passed on so
            // ExportPathFor picks the default dist location.
            var destination = output == null
                ? null
                : (Path.IsPathRooted(output) ? output : Path.Combine(_runner.Folders.Roots[0], output));
            // Check the destination before touching the disk, so a rejected path leaves no folder behind.
            var target = ScriptEngine.ExportPathFor(full, destination);
            // The returned path is discarded, because this call is made only for its check;
            // mustExist false allows a file that does not exist yet.
            _runner.Folders.Resolve(target, mustExist: false, extension: ".cs");

            // Export returns the path it actually wrote, and the reply reports that path rather
            // than target.
            var written = _runner.Engine(TextWriter.Null).Export(full, target);
            return $"Exported {_runner.Folders.Display(written)} with its lock inside. It runs anywhere with "
                + $"`runthat run --frozen {Path.GetFileName(written)}`.";
        }, cancellationToken);

    /// <summary>
    /// The checks run in this order: hash guard, exported copy on disk, [redacted] text, embedded
    /// lock in the new text, and parse errors. Only after all of them pass is the file written, and
    /// a relock follows if it is needed.
    /// </summary>
    [McpServerTool(Name = "save_script", Title = "Save a script", Destructive = true, OpenWorld = true)]
    [Description("Creates a .cs script, or replaces one with new text. To replace an existing script, pass the "
        + "hash read_script returned as expected_hash: if the file changed since then, nothing is written. "
        + "Packages must be pinned to exact versions. If the #:package lines (or the target framework) changed, "
        + "the script is relocked, and if the restore fails the old script and lock are put back.")]
    public Task<CallToolResult> SaveScript(
        [Description("Path of the script, for example reports/sales.cs. Folders that don't exist yet are created.")]
        string path,
        [Description("The whole text of the script.")] string content,
        [Description("The hash read_script returned for the current file. Required to replace an existing script; "
            + "leave it out to create a new one.")] string? expected_hash = null,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("save_script", path, () =>
        {
            // mustExist is false so that new scripts can be created; existing holds the answer for
            // the create-or-replace branch below.
            var full = _runner.Folders.Resolve(path, mustExist: false, extension: ".cs");
            var name = Path.GetFileName(full);
            var display = _runner.Folders.Display(full);
            // A null content becomes an empty script and still goes through every check below.
            content ??= "";
            var existing = File.Exists(full);
            string? original = null;

            if (existing)
            {
                // Never overwrite someone else's changes with what this model read some time ago.
                if (string.IsNullOrWhiteSpace(expected_hash))
                    throw new RunThatException($"{display} already exists. Call read_script, then pass its hash as "
                        + "expected_hash to replace it.");
                // The hash is recomputed from the file on disk now, so a change made after
                // read_script is detected even if the caller's hash was correct then.
                if (!ScriptHash.Matches(expected_hash, ScriptHash.OfFile(full)))
                    throw new RunThatException($"{display} changed since you read it, so nothing was written. "
                        + "Call read_script again, apply your change to the new text, and save with the new hash.");

                // original becomes the baseline that WriteIfUnchanged compares against, and also
                // the text that a failed relock restores.
                original = File.ReadAllText(full);
                if (EmbeddedLock.Read(original) != null)
                    throw new RunThatException(name + " is an exported copy. Change its source script instead, then "
                        + "export again.");
            }
            else if (!string.IsNullOrWhiteSpace(expected_hash))
            {
                // A hash was passed for a file that no longer exists, so the caller believed it
                // was replacing something; nothing is created.
                throw new RunThatException($"{display} doesn't exist any more, so nothing was written. "
                    + "Leave out expected_hash to create it.");
            }

            // Saving redacted text would destroy connection strings without warning.
            if (content.Contains("[redacted]", StringComparison.Ordinal)
                && original?.Contains("[redacted]", StringComparison.Ordinal) != true)
                throw new RunThatException("The text contains [redacted], which would overwrite a hidden secret. "
                    + "Keep the real value out of the text you save "
                    + "(read it from an environment variable, for example), or edit the file with your own "
                    + "file tools.");

            // This checks the new text, whereas the earlier check looked at the file on disk.
            // Together they stop an export from being saved as a source script.
            if (EmbeddedLock.Read(content) != null)
                throw new RunThatException("The text has an embedded lock block, so it's an exported copy. Save the "
                    + "source script without the `// ── runthat lock v1` block.");

            // Refuse to save something that can't build, so the model doesn't guess what's wrong.
            var parsed = ScriptParser.Parse(full, content);
            // Each error is reported in the form "sales.cs(12): message", using the script's file
            // name and not the full path.
            if (parsed.HasErrors)
                throw new RunThatException("Nothing was written:" + Environment.NewLine
                    + string.Join(Environment.NewLine, parsed.Errors.Select(e => $"{name}({e.Line}): {e.Message}")));

            // The old lock text is read before the write, so a failed relock can put it back
            // exactly.
            var lockFile = ProjectGenerator.LockFilePathFor(full);
            var lockBefore = File.Exists(lockFile) ? File.ReadAllText(lockFile) : null;
            // A new script is relocked only if it declares packages. For an existing script,
            // NeedsRelock compares the package lines, target framework and presence of a lock
            // file.
            var relock = original == null
                ? parsed.Packages.Count > 0
                : NeedsRelock(full, original, parsed);

            // WriteNew refuses if a file appeared since the existence check, and WriteIfUnchanged
            // refuses if the text no longer matches original.
            if (original == null) WriteNew(full, content);
            else WriteIfUnchanged(full, original, content);

            var text = new StringBuilder();
            // The hash is computed from the file just written, so the caller can pass it as
            // expected_hash on the next save without reading again.
            text.AppendLine($"{(original == null ? "Created" : "Saved")} {display}. New hash: {ScriptHash.OfFile(full)}");

            if (relock)
            {
                var output = new StringWriter();
                try
                {
                    _runner.Engine(output).Lock(full);
                }
                catch (RunThatException)
                {
                    // A script created by this call is deleted; a replaced script gets its
                    // original text back, again only if nobody else changed it meanwhile.
                    if (original == null) File.Delete(full);
                    else WriteIfUnchanged(full, content, original);
                    if (lockBefore == null) File.Delete(lockFile);
                    else File.WriteAllText(lockFile, lockBefore);
                    throw;
                }

                // On success, the lock output is appended after the "Saved" line.
                text.AppendLine(output.ToString().Trim());
            }
            else if (lockBefore == null)
            {
                // This is reached only when no relock was needed and no lock file exists, for
                // example a new script with no #:package lines.
                text.AppendLine("It has no lock file yet: call lock_script before run_script.");
            }

            return text.ToString();
        }, cancellationToken);

    /// <summary>
    /// Checks any explicit output folder itself before calling Publish. When output is left out,
    /// destination is null and the engine chooses the folder.
    /// </summary>
    [McpServerTool(Name = "publish_script", Title = "Publish a script", Destructive = true, OpenWorld = true)]
    [Description("Compiles a locked script into a folder that runs on a machine with no package feeds (and, when "
        + "self-contained, no .NET installed). Refused if any package would differ from the lock. Only replaces a "
        + "folder runthat published before, or an empty one. Returns the folder.")]
    public Task<CallToolResult> PublishScript(
        [Description("Path of the script.")] string path,
        [Description("Runtime identifier, for example win-x64, linux-x64 or osx-arm64. Defaults to this machine's.")]
        string? runtime = null,
        [Description("Include the .NET runtime, so the target machine needs nothing installed.")]
        bool self_contained = true,
        [Description("Bundle the app into one executable.")]
        bool single_file = false,
        [Description("The folder to publish into, inside the allowed folders. Defaults to "
            + "dist/<script>-<runtime> next to the script.")]
        string? output = null,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("publish_script", path, () =>
        {
            // The script must exist; runtime, self_contained and single_file are passed through to
            // PublishOptions unchecked.
            var full = _runner.Folders.Resolve(path, mustExist: true, extension: ".cs");

            // Reject a folder outside the allowed roots before anything is created on the disk.
            string? destination = null;
            if (!string.IsNullOrWhiteSpace(output))
            {
                // The path is normalised to a full path with no trailing separator so it can be
                // compared with the roots; "out/" under root C:\w becomes C:\w\out.
                destination = Path.TrimEndingDirectorySeparator(
                    Path.GetFullPath(Path.IsPathRooted(output) ? output : Path.Combine(_runner.Folders.Roots[0], output)));
                // The containment test uses the normalised path, so ".." segments in output have
                // already been resolved.
                if (!_runner.Folders.IsInside(destination))
                    throw new RunThatException(output + " is outside the folders this server can use ("
                        + string.Join(", ", _runner.Folders.Roots) + ").");

                // Publishing into a root itself would treat the root as the publish folder.
                if (_runner.Folders.Roots.Any(root => string.Equals(root, destination, StringComparison.OrdinalIgnoreCase)))
                    throw new RunThatException(output + " is one of the server's folders. Publish into a folder "
                        + "below it, for example dist/" + Path.GetFileNameWithoutExtension(full) + ".");
            }

            // Publish writes its progress to result, and the reply shows it below the folder's
            // display path.
            var result = new StringWriter();
            var options = new PublishOptions(destination, runtime, self_contained, single_file);
            var folder = _runner.Engine(result).Publish(full, options);
            return "Folder: " + _runner.Folders.Display(folder) + Environment.NewLine + result.ToString().Trim();
        }, cancellationToken);

    /// <summary>
    /// Builds the destination path, checks the replace hash, parses pins, and runs the engine
    /// import, which writes and tries to lock the new script.
    /// </summary>
    [McpServerTool(Name = "import_linq", Title = "Import a .linq query", Destructive = false, OpenWorld = true)]
    [Description("Turns an existing .linq query file into a runthat script and locks it. Packages the query "
        + "didn't pin get the version this machine already uses; if it has none, pass pins. Returns the new "
        + "script's path and hash, and notes on anything that couldn't be carried over (for example a database "
        + "connection to add with #:connection).")]
    public Task<CallToolResult> ImportLinq(
        [Description("Path of the .linq file, inside the allowed folders.")] string path,
        [Description("The script to write: a .cs file or a folder inside the allowed folders. Defaults to the "
            + ".linq file's name with .cs, next to it.")] string? output = null,
        [Description("Exact versions for packages the .linq file doesn't pin, for example [\"Dapper@2.1.35\"].")]
        string[]? pins = null,
        [Description("To replace a script that already exists: the hash read_script returned for it.")]
        string? expected_hash = null,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("import_linq", path, () =>
        {
            var full = _runner.Folders.Resolve(path, mustExist: true, extension: ".linq");
            // By default the script goes next to the .linq file with the same name: q.linq becomes
            // q.cs.
            var destination = Path.ChangeExtension(full, ".cs");
            if (!string.IsNullOrWhiteSpace(output))
            {
                var chosen = Path.GetFullPath(
                    Path.IsPathRooted(output) ? output : Path.Combine(_runner.Folders.Roots[0], output));
                // An existing folder gets the script inside it under the query's name, so
                // "scripts" becomes scripts/q.cs; any other value is used as the file path.
                destination = Directory.Exists(chosen)
                    ? Path.Combine(chosen, Path.GetFileNameWithoutExtension(full) + ".cs")
                    : chosen;
            }
            // Resolve checks the final path in both cases, default or chosen, against the allowed
            // folders.
            destination = _runner.Folders.Resolve(destination, mustExist: false, extension: ".cs");
            var display = _runner.Folders.Display(destination);

            // existing is passed into ImportOptions, so the engine is allowed to replace the file
            // only after the hash check below has passed.
            var existing = File.Exists(destination);
            if (existing)
            {
                if (string.IsNullOrWhiteSpace(expected_hash))
                    throw new RunThatException(display + " already exists. Call read_script and pass its hash "
                        + "as expected_hash to replace it, or choose another output.");
                // As in save_script, the hash is compared with the file on disk now, not with
                // anything cached.
                if (!ScriptHash.Matches(expected_hash, ScriptHash.OfFile(destination)))
                    throw new RunThatException(display + " changed since you read it, so nothing was written. "
                        + "Call read_script again and use the new hash.");
            }

            var readPins = new List<PackageRef>();
            foreach (var pin in pins ?? [])
            {
                var at = pin.IndexOf('@');
                // "@2.1" (at is 0) and "Dapper@" (at is the last index) are both refused, as is a
                // string with no '@' (at is -1).
                if (at <= 0 || at == pin.Length - 1)
                    throw new RunThatException($"'{pin}' isn't a pin. Write each one as Id@Version, for example Dapper@2.1.35.");
                readPins.Add(new PackageRef(pin[..at].Trim(), pin[(at + 1)..].Trim()));
            }

            // The engine writes its notes here, such as connections it could not carry over, and
            // they end the reply.
            var notes = new StringWriter();
            ImportResult result;
            try
            {
                // An engine error that mentions the CLI's --pin flag gets a hint about this tool's
                // pins argument added.
                result = _runner.Engine(notes).Import(full, new ImportOptions(destination, readPins, existing));
            }
            catch (RunThatException ex) when (ex.Message.Contains("--pin", StringComparison.Ordinal))
            {
                throw new RunThatException(ex.Message + Environment.NewLine
                    + "With import_linq, pass the versions as pins, for example [\"Dapper@2.1.35\"].");
            }

            var text = new StringBuilder();
            // The hash is read from the written file, so it can be passed straight to save_script
            // as expected_hash.
            text.AppendLine($"Script: {_runner.Folders.Display(result.ScriptPath)} · hash: "
                + $"{ScriptHash.OfFile(result.ScriptPath)}");
            // An import can succeed without a lock; result.Locked decides which follow-up line is
            // shown.
            text.AppendLine(result.Locked ? "Locked: yes" : "Locked: no. Fix what the notes say, then call lock_script.");
            text.Append(notes.ToString().Trim());
            return text.ToString();
        }, cancellationToken);

    // Whether the change affects package resolution, so the lock file has to be rebuilt.
    private static bool NeedsRelock(string path, string original, ParsedScript updated)
    {
        // An original that fails to parse cannot be compared, so it counts as a package change.
        var before = ScriptParser.Parse(path, original);
        if (before.HasErrors) return true;

        // Package lists are lowercased and sorted before comparing, so reordering lines or
        // changing case ("Dapper" to "dapper") does not cause a relock.
        string Packages(ParsedScript s) => string.Join("\n", s.Packages
            .Select(p => (p.Id + "@" + p.Version).ToLowerInvariant()).Order());

        // Adding, removing or changing the version of any package makes the two joined strings
        // differ.
        if (Packages(before) != Packages(updated)) return true;
        // Target frameworks are compared trimmed and ignoring case, and two missing ones (both
        // null) count as equal.
        if (!string.Equals(TargetFramework(before), TargetFramework(updated), StringComparison.OrdinalIgnoreCase))
            return true;
        // Even with no change, a script with packages but no lock file is relocked so that
        // run_script can use it.
        return updated.Packages.Count > 0 && !File.Exists(ProjectGenerator.LockFilePathFor(path));
    }

    /// <summary>
    /// Returns the trimmed TargetFramework property, or null when the script does not set one.
    /// </summary>
    internal static string? TargetFramework(ParsedScript script)
        => script.Properties.TryGetValue("TargetFramework", out var tfm) ? tfm.Trim() : null;

    /// <summary>
    /// Creates missing folders, writes to a hidden temp file in the same folder, and then moves it
    /// into place without overwriting.
    /// </summary>
    private static void WriteNew(string path, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp name ".name.guid.tmp" is unique per call and sits in the target folder, so the
        // move is a rename within one directory.
        var temp = Path.Combine(Path.GetDirectoryName(path)!,
            "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(temp, content);
        try
        {
            // Move fails instead of replacing a file that appeared after the existence check.
            File.Move(temp, path, overwrite: false);
        }
        catch (IOException) when (File.Exists(path))
        {
            // The temp file is removed only when the target exists, that is, when another writer
            // created it first.
            File.Delete(temp);
            throw new RunThatException(Path.GetFileName(path) + " was created by someone else while it was being "
                + "saved, so nothing was written. Call read_script and try again.");
        }
    }

    /// <summary>
    /// A new engine is created for each call, with its messages discarded, because only the
    /// returned masked text is used.
    /// </summary>
    private string MaskConnections(string scriptPath, string text)
        => _runner.Engine(TextWriter.Null).MaskConnections(scriptPath, text);

    /// <summary>
    /// Adds a feed through FeedChange, which first checks that the nuget.config to be edited is
    /// inside the allowed folders.
    /// </summary>
    [McpServerTool(Name = "add_feed", Title = "Add a package feed", Destructive = false, OpenWorld = false)]
    [Description("Adds a package feed to the nuget.config a script restores with (its nearest one, or a new "
        + "nuget.config next to it, which starts with the feeds the script already used). The source is an "
        + "https:// URL or a folder; a relative folder stays relative to the config file. Refuses a name that's "
        + "already used. Never writes credentials. With packageSourceMapping on, map packages to the new feed "
        + "with map_package.")]
    public Task<CallToolResult> AddFeed(
        [Description("Path of the script whose feeds to change.")] string script,
        [Description("The feed's name, for example 'acme'.")] string name,
        [Description("An https:// feed URL (usually ending in index.json) or a folder of .nupkg files.")] string source,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("add_feed", $"{script} {name} {source}", () => FeedChange(script, path =>
            _runner.Engine(TextWriter.Null).AddSource(path, name, source)), cancellationToken);

    /// <summary>
    /// Goes through the same FeedChange check; the engine's RemoveSource decides what is removed
    /// and what is refused.
    /// </summary>
    [McpServerTool(Name = "remove_feed", Title = "Remove a package feed", Destructive = true, OpenWorld = false)]
    [Description("Removes a feed from the script's nuget.config, with its packageSourceMapping patterns, disabled "
        + "entry and saved credentials in that file. Feeds from the user's or the machine's NuGet config aren't "
        + "changed; the error says how to turn them off instead.")]
    public Task<CallToolResult> RemoveFeed(
        [Description("Path of the script whose feeds to change.")] string script,
        [Description("The feed's name.")] string name,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("remove_feed", script + " " + name, () => FeedChange(script, path =>
            _runner.Engine(TextWriter.Null).RemoveSource(path, name)), cancellationToken);

    /// <summary>
    /// The pattern and feed name are passed unchanged to the engine; FeedChange only checks where
    /// the config lives.
    /// </summary>
    [McpServerTool(Name = "map_package", Title = "Map packages to a feed", Destructive = false, Idempotent = true,
        OpenWorld = false)]
    [Description("Adds a packageSourceMapping pattern to the script's nuget.config, so matching packages come only "
        + "from that feed. A pattern is an exact package id, a prefix ending in * (Contoso.*), or * for "
        + "everything else. Once any pattern exists, packages that match none can't be restored: check with "
        + "which_feed.")]
    public Task<CallToolResult> MapPackage(
        [Description("Path of the script whose feeds to change.")] string script,
        [Description("The pattern: an exact id, Prefix.*, or *.")] string pattern,
        [Description("The feed's name.")] string feed,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("map_package", $"{script} {pattern} {feed}", () => FeedChange(script, path =>
            _runner.Engine(TextWriter.Null).MapPackage(path, pattern, feed)), cancellationToken);

    /// <summary>
    /// A null feed is passed on to UnmapPackage and also appears in the subject string as an empty
    /// value.
    /// </summary>
    [McpServerTool(Name = "unmap_package", Title = "Unmap packages from a feed", Destructive = true, OpenWorld = false)]
    [Description("Removes a packageSourceMapping pattern from the script's nuget.config: from one feed, or from "
        + "every feed when feed is left out. When no pattern is left, packageSourceMapping is off and NuGet tries "
        + "every enabled feed.")]
    public Task<CallToolResult> UnmapPackage(
        [Description("Path of the script whose feeds to change.")] string script,
        [Description("The pattern, exactly as mapped.")] string pattern,
        [Description("The feed to remove it from. By default, every feed.")] string? feed = null,
        CancellationToken cancellationToken = default)
        => _runner.Invoke("unmap_package", $"{script} {pattern} {feed}", () => FeedChange(script, path =>
            _runner.Engine(TextWriter.Null).UnmapPackage(path, pattern, feed)), cancellationToken);

    /// <summary>
    /// Shared by the four feed tools: it resolves the script, finds the config that would be
    /// edited, refuses it if it is outside the roots, applies the change, and formats the result.
    /// </summary>
    private string FeedChange(string script, Func<string, SourcesChangeResult> change)
    {
        var path = _runner.Folders.Resolve(script, mustExist: true, extension: ".cs");
        // The target comes from the script's location, and the check below runs before the change
        // delegate is called.
        var target = ScriptEngine.EditTargetFor(path);

        if (!_runner.Folders.IsInside(target))
            throw new RunThatException(_runner.Folders.Display(path) + " restores with " + target + ", which is outside "
                + "the folders this server can use, so it can't be changed here. Ask the user to change it, or to "
                + "run `runthat sources` themselves.");

        // The delegate receives the script path, not target, so the engine works out the config
        // again on its own.
        var result = change(path);
        var text = new StringBuilder(result.Message);
        // Each note is placed on its own line, prefixed "note: ", after the main message.
        foreach (var note in result.Notes) text.AppendLine().Append("note: ").Append(note);

        // Say where the file is relative to the workspace, not with the full machine path.
        return text.ToString().Replace(target, _runner.Folders.Display(target), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With MaxOutputChars 1000, a 1500-character text keeps its first 1000 characters, followed by
    /// a newline and "[output cut off]"; text of exactly 1000 characters is returned unchanged.
    /// </summary>
    private string Cap(string text)
        => text.Length > _runner.Settings.MaxOutputChars
            ? text[.._runner.Settings.MaxOutputChars] + Environment.NewLine + "[output cut off]"
            : text;

    /// <summary>
    /// Writes content only if the file still holds exactly expected, using an ordinal comparison of
    /// the whole text; otherwise it throws before anything is written.
    /// </summary>
    private static void WriteIfUnchanged(string path, string expected, string content)
    {
        if (File.ReadAllText(path) != expected)
            throw new RunThatException(Path.GetFileName(path) + " changed while it was being edited, so nothing was "
                + "written. Try again.");

        // Rename over the file, so a running model never reads it half written.
        var temp = Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + "." +
            Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(temp, content);
        // overwrite true replaces the existing file in a single move, after the text comparison
        // above.
        File.Move(temp, path, overwrite: true);
    }
}
