/*
 * Handles the `runthat db` subcommands: the first argument picks the mode, the flags are pulled
 * out of the argument list, and whatever is left is read as positional arguments. The `test`,
 * `schema`, `record` and `model` modes load connection and schema data through a DatabaseService
 * built on the default workspace, and `drivers` lists the DatabaseProviders entries. The output is
 * either text or, with --json, serialized with DatabaseService.JsonOptions. RunAsync returns the
 * process exit code, and any argument mismatch ends in the usage callback.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using RunThat.Database;
using RunThat.Engine;

// Everything below `runthat db`: list the drivers, answer "does it connect?",
// list databases / tables / views / columns / keys, write a model.
internal static class DbCommands
{
    public const string Usage =
        "Use `runthat db test <connection>`, `runthat db schema <connection> [--schema <name>] " +
        "[--refresh]`, `runthat db record <connection> <table>`, `runthat db model <connection> " +
        "--script <script.cs> [--table <t>]... [--schema <s>] [--remove]` or `runthat db drivers`.";

    /// <summary>
    /// The order matters: the mode word is removed first, then every known flag is consumed. Only
    /// after that does the stray check run, so any leftover entry that starts with '-' is an
    /// unknown option. Each mode checks its exact positional count and breaks out to the shared
    /// usage message when the count is wrong.
    /// </summary>
    public static async Task<int> RunAsync(List<string> rest, Func<string, int> usage)
    {
        var mode = rest.Count > 0 ? rest[0] : "";
        if (rest.Count > 0) rest.RemoveAt(0);

        // List.Remove drops only the first match, so a repeated --json or --refresh leaves one
        // copy behind, and the stray check then reports it.
        var json = rest.Remove("--json");
        var refresh = rest.Remove("--refresh");
        // The -p form is tried only when --provider is absent, so if both are given the -p pair
        // stays in the list and is rejected as unknown.
        var provider = Take(rest, "--provider") ?? Take(rest, "-p");
        var schemaName = Take(rest, "--schema");
        var scriptFlag = Take(rest, "--script");
        var removeModel = rest.Remove("--remove");
        var tables = new List<string>();
        while (Take(rest, "--table") is { } t) tables.Add(t);
        // Values consumed by Take are already gone from the list, so a value that begins with '-'
        // does not count as stray.
        if (rest.FirstOrDefault(a => a.StartsWith('-')) is { } stray)
            return usage("Unknown db option '" + stray + "'.");

        var service = new DatabaseService(Workspace.Default());
        switch (mode)
        {
            case "drivers":
                // `drivers` takes no positional arguments; anything extra falls through to the
                // usage message.
                if (rest.Count != 0) break;
                if (json)
                    Console.WriteLine(JsonSerializer.Serialize(DatabaseProviders.All.Select(p => new
                    {
                        id = p.Id,
                        display = p.DisplayName,
                        driver = p.Driver.PackageId,
                        driverVersion = p.RecommendedVersion,
                        connectionType = p.Driver.ConnectionType,
                        driverLine = p.PackageLine,
                        efCore = new { package = p.EfCore.PackageId, version = p.EfCore.RecommendedVersion, line = p.EfCore.PackageLine },
                    }), DatabaseService.JsonOptions));
                else
                    foreach (var p in DatabaseProviders.All)
                        Console.WriteLine($"{p.Id,-10} {p.DisplayName,-11} {p.PackageLine,-50} -> Db.<Name> is {p.Driver.ConnectionType.Split('.')[^1]}");
                return 0;

            case "test":
            {
                if (rest.Count != 1) break;
                var test = await service.TestAsync(rest[0], provider);
                if (json) Console.WriteLine(JsonSerializer.Serialize(test, DatabaseService.JsonOptions));
                else
                    Console.WriteLine(test.Ok
                        ? $"ok    {test.Connection} ({test.Provider}), server {test.ServerVersion}, opened in " +
                            $"{test.ElapsedMilliseconds} ms, from {test.From}"
                        : $"FAIL  {test.Connection} ({test.Provider}) after {test.ElapsedMilliseconds} ms, " +
                            $"from {test.From}{Environment.NewLine}      {test.Error}");
                // A failed connection exits with 1, so callers can test for success without
                // parsing the output.
                return test.Ok ? 0 : 1;
            }

            case "schema":
            {
                if (rest.Count != 1) break;
                // With no --refresh the service may answer from its cache; the result's Cached
                // flag says which source was used.
                var schema = await service.SchemaAsync(rest[0], schemaName, refresh, provider);
                Console.Write(json
                    ? JsonSerializer.Serialize(schema, DatabaseService.JsonOptions) + Environment.NewLine
                    : Text(schema));
                return 0;
            }

            case "record":
            {
                // A stand-alone C# class for one row of a table or view.
                if (rest.Count != 2) break;
                var schema = await service.SchemaAsync(rest[0], schemaName, refresh, provider);
                // rest[1] is the table or view name to look up in the loaded schema, and the
                // provider is passed along with the object to RecordWriter.Write.
                Console.Write(RecordWriter.Write(RecordWriter.Find(schema, rest[1]), schema.Provider));
                return 0;
            }

            case "model":
            {
                // The database schema into source control next to the script that
                // uses it.
                if (rest.Count != 1) break;
                if (scriptFlag == null)
                    return usage("`runthat db model` needs --script <script.cs>: the model is saved next " +
                        "to it, as <script>.schema.json.");
                var scriptPath = Path.GetFullPath(scriptFlag);
                if (!File.Exists(scriptPath)) throw new RunThatException("Script not found: " + scriptPath);
                var parsed = ScriptParser.ParseFile(scriptPath);
                // The given name is matched case-insensitively against the script's declared
                // connections, so the declared spelling is kept: for example, `sales` on the
                // command line becomes `Sales` if the script declares `Sales`.
                var name = parsed.Connections.FirstOrDefault(c =>
                        string.Equals(c, rest[0], StringComparison.OrdinalIgnoreCase)) ??
                    rest[0]; // not declared in the script: keep the name as given
                var scriptName = Path.GetFileName(scriptPath);
                if (removeModel)
                {
                    // Drop the saved model for this connection.
                    var removed = ModelSnapshots.Save(scriptPath, name, null);
                    Console.WriteLine($"Removed {name} from {Path.GetFileName(removed)}.");
                    return 0;
                }

                // An explicit --provider overrides the provider the script declares for this
                // connection; if neither exists, null is passed and the choice is left to the
                // service.
                var connectionProvider = provider ?? (parsed.ConnectionProviders.TryGetValue(name, out var declared) ? declared : null);
                var fresh = await service.SchemaAsync(name, schemaName, refresh, connectionProvider);
                var snapshot = ModelSnapshots.From(fresh, tables);
                var file = ModelSnapshots.Save(scriptPath, name, snapshot);
                // Views are counted by their Kind string, and every other object is reported as a
                // table; for example, 5 objects with 2 views print "3 tables and 2 views".
                var views = snapshot.Tables.Count(t => t.Kind == "view");
                Console.WriteLine($"Saved the {name} model in {Path.GetFileName(file)}: " +
                    $"{snapshot.Tables.Count - views} {(snapshot.Tables.Count - views == 1 ? "table" : "tables")}" +
                    $"{(views > 0 ? $" and {views} {(views == 1 ? "view" : "views")}" : "")}" +
                    $", from {(fresh.Cached ? "the cached schema (--refresh reads the database again)" : "the database")}.");
                Console.WriteLine($"Commit {Path.GetFileName(file)} with {scriptName}. Builds use it, never the database.");
                // These notes are advice only; the model is already saved and the command still
                // returns 0.
                if (!parsed.Connections.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"note: {scriptName} has no #:connection {name} line yet. Add " +
                        $"`#:connection {name} efcore`.");
                }
                else if (parsed.ModeOf(name) != ConnectionMode.EfCore)
                {
                    Console.WriteLine($"note: {scriptName} uses {name} as a plain connection. Add efcore to its " +
                        $"line (`#:connection {name} efcore`) to get Db.{TypedConnections.IdentifierFor(name)}.CreateContext().");
                }

                // The provider's EF Core package belongs in the line next to the
                // driver, as a NuGet package.
                var selectedProvider = DatabaseProviders.Find(fresh.Provider);
                // EfCoreIn returning null means the script's packages have no EF Core package for
                // the provider the schema was read with.
                if (selectedProvider != null &&
                    DatabaseProviders.EfCoreIn(parsed.Packages, selectedProvider) == null)
                {
                    Console.WriteLine($"note: {scriptName} has no EF Core provider for {selectedProvider.DisplayName} " +
                        $"yet. Add `{selectedProvider.EfCore.PackageLine}` and lock.");
                }
                return 0;
            }
        }

        // Reached by an unknown or empty mode and by every break on a wrong argument count.
        return usage(Usage);
    }

    /// <summary>Schemas, then their objects with kind and column count, then each
    /// column with its type, key, identity, nullability and foreign key.</summary>
    private static string Text(DatabaseSchema schema)
    {
        var sb = new StringBuilder();
        // The object count in the header is taken from schema.Objects, while the body walks
        // schema.Schemas and their own Objects lists.
        var objects = schema.Objects.ToList();
        sb.AppendLine($"{schema.Connection}, {schema.Provider}, server {schema.ServerVersion}, {objects.Count} objects, " +
            $"loaded {schema.LoadedAt.LocalDateTime:yyyy-MM-dd HH:mm} in {schema.ElapsedMilliseconds} ms" +
            (schema.Cached ? " (cached: --refresh reads it again)" : ""));
        foreach (var sch in schema.Schemas)
        {
            sb.AppendLine();
            sb.AppendLine(sch.Name);
            foreach (var o in sch.Objects)
            {
                // Views are marked: otherwise they read like the table they wrap.
                var kindName = o.Kind.ToString().ToLowerInvariant();
                sb.AppendLine(o.Columns.Count == 0
                    ? $"  {kindName,-9} {o.Name}"
                    : $"  {kindName,-9} {o.Name} ({o.Columns.Count} columns)");
                // Widths are computed per object, so columns line up within each table. The zero
                // guard is needed because Max throws on an empty sequence.
                var nameWidth = o.Columns.Count == 0 ? 0 : o.Columns.Max(c => c.Name.Length);
                var typeWidth = o.Columns.Count == 0 ? 0 : o.Columns.Max(c => c.Type.Length);
                foreach (var c in o.Columns)
                {
                    var flags = new List<string>();
                    if (c.PrimaryKey) flags.Add("PK");
                    if (c.Identity) flags.Add("identity");
                    // "not null" is left off primary-key columns, since the PK flag already
                    // appears on them.
                    if (!c.Nullable && !c.PrimaryKey) flags.Add("not null");
                    // Only the first foreign key that includes the column is shown, even if the
                    // column belongs to several keys.
                    var fk = o.ForeignKeys.FirstOrDefault(f => f.Columns.Contains(c.Name));
                    if (fk != null) flags.Add($"-> {fk.ReferencedSchema}.{fk.ReferencedTable}({string.Join(", ", fk.ReferencedColumns)})");
                    // TrimEnd removes the padding left behind when a column has no flags.
                    sb.AppendLine($"      {c.Name.PadRight(nameWidth)}  {c.Type.PadRight(typeWidth)}  {string.Join(" ", flags)}".TrimEnd());
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Removes the first occurrence of the flag together with the value after it and returns that
    /// value; for example, ["x","--schema","dbo"] returns "dbo" and leaves ["x"]. A missing flag
    /// gives null, and a flag in last position throws because it has no value.
    /// </summary>
    private static string? Take(List<string> list, string name)
    {
        var i = list.IndexOf(name);
        if (i < 0) return null;
        if (i == list.Count - 1) throw new RunThatException(name + " needs a value.");
        var value = list[i + 1];
        list.RemoveRange(i, 2);
        return value;
    }
}
