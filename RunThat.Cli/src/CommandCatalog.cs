using System.ComponentModel;
using System.Reflection;
using System.Text;
using ModelContextProtocol.Server;
using RunThat.Engine;
using RunThat.Mcp;

namespace RunThat.Cli;

/// <summary>
/// Every command the command line accepts, with its usage, options and examples: what `runthat --help`,
/// `runthat help &lt;command&gt;` and `runthat help --json` answer from. The MCP tools are read from the
/// tool classes' own attributes.
/// </summary>
public static class CommandCatalog
{
    /// <summary>
    /// The one spelling of the script flag, shared by the search and info option, every sources
    /// action and db model, so the flag can't drift between commands.
    /// </summary>
    private const string ScriptOption = "--script";
    /// <summary>
    /// The shape `sources` writes. ChangeJson nests it whole, so a change action reports the config
    /// in the same shape `sources` does.
    /// </summary>
    private const string SourcesJson = "{version, script, configFile, configDescription, feeds: [{name, url, enabled, definedIn, credentials}], "
        + "mapping: {feed: [pattern]}, locked, packages: [{id, version, sources, pattern, reason}], warning, "
        + "configChain: [{path, exists, kind, added, wipedSources}], editTarget: {path, exists}, clearsAbove}";
    /// <summary>
    /// Shared by the seven change actions (add, remove, enable, disable, map, unmap, clear-above);
    /// which and test have their own shapes.
    /// </summary>
    private const string ChangeJson = "{version, changed: [string], message, notes: [string], sources: " + SourcesJson + "}";
    private const string ChangeNotes = "The config as it reads after the change. A change that can't be made is an error (exit 1), not JSON.";

    /// <summary>Declared before Commands, which takes each command's shape from here.</summary>
    private static readonly CliJsonContract[] JsonContracts =
    [
        new("help", "{commands: [{id, name, area, usage: [string], help, description, options: [{name, value, description, repeatable}], "
            + "examples: [{command, note, bash}], json}], directives: [{syntax, description, examples}], variables: [{name, description}], "
            + "exitCodes: [{code, meaning}], jsonContracts: [{command, shape, notes}], mcpTools: [{name, title, readOnly, destructive, "
            + "description, parameters: [{name, type, required, description}]}]}",
            "The whole catalog; a command name can't be given with --json."),
        new("info", "{version, id, configFile, hasMapping, latestStable, latestPrerelease, feeds: [{name, url, allowed, versions, problems}], "
            + "versions: [{version, prerelease, sources, published, downloads, deprecation, vulnerable, vulnerabilities}], "
            + "selected: null or {version, source, detailsAvailable, description, authors, owners, projectUrl, license: {expression, url}, tags, "
            + "published, totalDownloads, deprecation: {message, reasons, alternatePackage}, vulnerable, vulnerabilities, "
            + "dependencyGroups: [{targetFramework, dependencies: [{id, range}]}]}, problems: [string]}",
            "Versions newest first. A feed that can't be read is listed in problems, not an error."),
        new("search", "{version, query, prerelease, configFile, hasMapping, feeds: [{name, url, results, hidden, problems}], "
            + "packages: [{id, latestVersion, description, authors, owners, totalDownloads, projectUrl, source, foundOn: [{source, latestVersion}]}], "
            + "problems: [string]}",
            "hidden counts the results packageSourceMapping keeps from that feed."),
        new("sources", SourcesJson, "Exit 1 when a package has no feed it can come from."),
        .. new[] { "add", "remove", "enable", "disable", "map", "unmap", "clear-above" }.Select(static action => new CliJsonContract("sources " + action, ChangeJson, ChangeNotes)),
        new("sources which", "{version, id, feeds: [string], rule, reason}", "An empty feeds list means restore will fail for that package."),
        new("sources test", "{version, ok, name, url, message}", "Exit 0 whether or not the feed answered: read ok."),
        new("debug", "{version, exitCode, output, outputTruncated, breakpoints: [{line, verified, boundLine, message}], "
            + "hits: [{line, file, stack: [{name, file, line}], locals: [{name, type, value}]}], hitLimitReached, "
            + "error: null or {type, message, file, line, stack, locals}}",
            "Written once the script ends; nothing else reaches stdout. The exit code is the script's own."),
        new("connection list", "[{name, provider, environmentVariable, source}]",
            "Never the strings. source is where the string comes from right now: the environment variable, this machine's saved connections, or null."),
        new("db drivers", "[{id, display, driver, driverVersion, connectionType, driverLine, efCore: {package, version, line}}]",
            "driverLine is the #:package line a script pins."),
        new("db test", "{connection, provider, from, ok, serverVersion, elapsedMilliseconds, error}", "Exit 1 when ok is false."),
        new("db schema", "{connection, provider, serverVersion, loadedAt, elapsedMilliseconds, schemaFilter, schemas: [{name, objects: [{schema, name, "
            + "kind, columns: [{name, type, nullable, primaryKey, identity}], foreignKeys: [{name, columns, referencedSchema, referencedTable, "
            + "referencedColumns}], fullName}]}], cached}",
            "kind is table, view, procedure or function. cached is true when it came from the cache (--refresh reads the database again)."),
    ];

    /// <summary>
    /// These options stay above Commands because static field initializers run in the order they're
    /// written. A field placed below Commands would still be null when that array is built, and the
    /// command would hold a null option.
    /// </summary>
    private static readonly CliOption Json = new("--json", "", "Write the result as JSON (see JSON below).");
    private static readonly CliOption Frozen = new("--frozen", "", "Use exactly the lock: refused when the script has no lock or its packages differ from it.");
    /// <summary>
    /// FeedScript and SourcesScript are the same flag with two wordings. For search and info the
    /// script only picks the feeds; for the sources actions it is required.
    /// </summary>
    private static readonly CliOption FeedScript = new(ScriptOption, "<script.cs>", "Use the feeds this script restores from. By default, the current folder's nuget.config applies.");
    private static readonly CliOption SourcesScript = new(ScriptOption, "<script.cs>", "The script whose nuget.config to use. Required.");
    /// <summary>
    /// Only add and remove get --user, through the Sources helper's extra options.
    /// </summary>
    private static readonly CliOption User = new("--user", "", "Change the user's NuGet config instead of the script's.");
    /// <summary>
    /// Shared by db test, schema, record and model.
    /// </summary>
    private static readonly CliOption Provider = new("-p, --provider", "<kind>", "The kind of database. Overrides the saved one; needed when the string comes only from RUNTHAT_CONNECTION_<NAME>.");
    private static readonly CliOption Schema = new("--schema", "<name>", "Only this schema (SQL Server or PostgreSQL schema, MySQL database, Oracle user).");
    private static readonly CliOption Refresh = new("--refresh", "", "Read the schema from the database again instead of the cache.");

    /// <summary>
    /// Commands calls Shape and Sources, which read JsonContracts, so JsonContracts must stay above
    /// this field. Below it, Shape would run on a null array and the type would fail to initialize.
    /// The order here is the help order: areas print in the order their first command appears, and
    /// commands within an area in the order listed. The first value is the id; the second is the
    /// name that `help` and Find match on.
    /// </summary>
    private static readonly CliCommand[] Commands =
    [
        new("run", "run", "Scripts",
            ["runthat run <script.cs> [--frozen] [-- <args>...]", "runthat <script.cs> [<args>...]"],
            "Run a script with its pinned packages.",
            "Builds the script, restoring its #:package lines, and runs it with the words after it. A run that isn't --frozen writes or updates "
            + "<script>.lock.json beside the script. A leading -- is dropped, so `run a.cs -- x` and `run a.cs x` pass the same arguments. "
            + "The exit code is the script's own.",
            [Frozen],
            [new("runthat run report.cs"), new("runthat report.cs 2024 March"), new("runthat run report.cs --frozen -- --month 3", "As on a build server: exactly the lock.")]),
        new("check", "check", "Scripts",
            ["runthat check <script.cs> [--source <source.cs>]"],
            "Check this machine can run a script exactly as locked.",
            "Checks the directives, the lock, the .NET runtime, package restore from the feeds, and compiling: one ok or FAIL line per step. Doesn't run the script.",
            [new("--source", "<source.cs>", "For an exported copy: the source script, to check the copy is still up to date.")],
            [new("runthat check report.cs"), new("runthat check dist/report.cs --source report.cs")]),
        new("lock", "lock", "Scripts",
            ["runthat lock <script.cs>"],
            "Resolve a script's packages and write its lock file.",
            "Restores the script's pinned packages and writes <script>.lock.json beside it, every package with its content hash. "
            + "Run it after changing #:package lines, and commit the lock with the script.",
            [],
            [new("runthat lock report.cs")]),
        new("debug", "debug", "Scripts",
            ["runthat debug <script.cs> --break <line>... [--max-hits <n>] [--json] [--frozen] [--debugger <path>] [-- <args>...]",
             "runthat debug <script.cs> --dap [--frozen] [--debugger <path>] [-- <args>...]"],
            "Run a script under the debugger, printing each breakpoint hit.",
            "Runs the script under netcoredbg and prints the line, the call stack and the locals at each breakpoint hit, then goes on. "
            + "Lines that never bound are reported on stderr. Script arguments that start with a dash go after --. The exit code is the script's own. "
            + "With --dap, runthat is a Debug Adapter Protocol server on stdio instead, and the client sets the breakpoints.",
            [new("--break", "<line>", "A line of the script to stop at (1-based).", Repeatable: true),
             new("--max-hits", "<n>", "Stop recording after this many hits (default 50); the script runs on without breakpoints."),
             Json,
             Frozen,
             new("--debugger", "<path>", "netcoredbg, or the folder that holds it. Otherwise RUNTHAT_DEBUGGER, then one next to runthat or in tools/netcoredbg "
                 + "under the runthat home; with none, the pinned release is downloaded."),
             new("--dap", "", "Serve the Debug Adapter Protocol on stdio. Can't be combined with --break, --max-hits or --json.")],
            [new("runthat debug report.cs --break 12 --break 30"), new("runthat debug report.cs --break 12 --json -- 2024")],
            Shape("debug")),

        new("export", "export", "Sharing",
            ["runthat export <script.cs> [-o <folder-or-file.cs>]"],
            "Write a single-file copy of a locked script, its lock inside.",
            "The copy carries the lock at its end, so it is all another machine needs: it runs there with `runthat run --frozen`. "
            + "The script and its lock file aren't changed.",
            [new("-o, --output", "<folder-or-file.cs>", "Where to write the copy. Defaults to dist/<script>.cs next to the script.")],
            [new("runthat export report.cs -o dist")]),
        new("unpack", "unpack", "Sharing",
            ["runthat unpack <exported.cs> [--force]"],
            "Turn an exported copy back into a script and its lock file.",
            "Writes the script without the embedded block and its <script>.lock.json.",
            [new("--force", "", "Replace files that are already there.")],
            [new("runthat unpack dist/report.cs")]),
        new("publish", "publish", "Sharing",
            ["runthat publish <script.cs> [-r <rid>] [-o <folder>] [--framework-dependent] [--single-file]"],
            "Compile a locked script into a folder that runs without package feeds.",
            "The folder runs on a machine with no package feeds and, unless --framework-dependent, no .NET installed. Refused if any package "
            + "would differ from the lock. Only replaces a folder runthat published before, or an empty one.",
            [new("-r, --runtime", "<rid>", "Runtime identifier, for example win-x64, linux-x64 or osx-arm64. Defaults to this machine's."),
             new("-o, --output", "<folder>", "The folder to publish into. Defaults to dist/<script>-<runtime> next to the script."),
             new("--framework-dependent", "", "Leave the .NET runtime out: the target machine needs .NET installed."),
             new("--single-file", "", "Bundle the app into one executable.")],
            [new("runthat publish report.cs -r linux-x64 --single-file")]),
        new("import", "import", "Sharing",
            ["runthat import <query.linq> [-o <script.cs-or-folder>] [--pin <Id@Version>]... [--force] [--no-lock]"],
            "Turn a .linq query into a runthat script and lock it.",
            "Packages the query didn't pin get the version this machine already uses; if it has none, pass --pin. Notes say what couldn't be carried "
            + "over, for example a database connection to add with #:connection. Exits 1 when the script was written but locking it failed.",
            [new("-o, --output", "<script.cs-or-folder>", "The script to write. Defaults to the .linq file's name with .cs, next to it."),
             new("--pin", "<Id@Version>", "An exact version for a package the query doesn't pin.", Repeatable: true),
             new("--force", "", "Replace a script that already exists."),
             new("--no-lock", "", "Write the script without locking it.")],
            [new("runthat import report.linq --pin Dapper@2.1.35")]),

        new("search", "search", "Packages",
            ["runthat search <words>... [--take <n>] [--prerelease] [--script <script.cs>] [--json]"],
            "Search the package feeds a script restores from.",
            "Searches the feeds of the nearest nuget.config, with packageSourceMapping applied, for the words joined into one query, "
            + "and shows each package's id, latest version, feed, downloads and description.",
            [new("--take", "<n>", "How many results (default 20)."), new("--prerelease", "", "Include prerelease versions."), FeedScript, Json],
            [new("runthat search json schema --take 5")],
            Shape("search")),
        new("info", "info", "Packages",
            ["runthat info <package-id> [--version <version>] [--script <script.cs>] [--json]"],
            "Show a package's versions, dependencies, license and advisories.",
            "Lists every version on the feeds, newest first, marking prerelease, deprecated and vulnerable ones, and shows one version's "
            + "dependencies by target framework, license and advisories.",
            [new("--version", "<version>", "The version to describe. By default, the newest stable one."), FeedScript, Json],
            [new("runthat info Newtonsoft.Json"), new("runthat info Dapper --version 2.1.35 --json")],
            Shape("info")),
        new("sources", "sources", "Packages",
            ["runthat sources <script.cs> [--json]"],
            "Show a script's feeds and which one each package comes from.",
            "Reads the same nuget.config files dotnet restore reads, nearest first. The actions below change them.",
            [Json],
            [new("runthat sources report.cs")],
            Shape("sources")),
        Sources("add", "<name> <url-or-folder> [--user]", "Add a package feed.",
            "Writes to the script's nearest nuget.config, or a new one next to it. A relative folder stays relative to the config file. "
            + "Refuses a name that's already used. Never writes credentials.",
            new("runthat sources add acme https://nuget.acme.example/v3/index.json --script report.cs"), User),
        Sources("remove", "<name> [--user]", "Remove a package feed.",
            "Removes the feed with its packageSourceMapping patterns, disabled entry and saved credentials in that file.",
            new("runthat sources remove acme --script report.cs"), User),
        Sources("enable", "<name>", "Turn a disabled feed back on.", "", new("runthat sources enable acme --script report.cs")),
        Sources("disable", "<name>", "Turn a feed off without removing it.", "", new("runthat sources disable nuget.org --script report.cs")),
        Sources("map", "<pattern> <feed>", "Restore packages that match a pattern only from one feed.",
            "A pattern is an exact package id, a prefix ending in * (Contoso.*), or * for everything else. Once any pattern exists, "
            + "packages that match none can't be restored: check with `sources which`.",
            new("runthat sources map Acme.* acme --script report.cs")),
        Sources("unmap", "<pattern> [<feed>]", "Remove a packageSourceMapping pattern, from one feed or from every feed.",
            "When no pattern is left, packageSourceMapping is off and NuGet tries every enabled feed.",
            new("runthat sources unmap Acme.* --script report.cs")),
        Sources("clear-above", "on|off", "Ignore (on) or use again (off) the feeds of the config files above the script's.",
            "on starts the script's nuget.config with <clear/>, so only its own feeds are used.",
            new("runthat sources clear-above on --script report.cs")),
        Sources("which", "<package-id>", "Say which feed a package may come from, and why.",
            "An empty list means restore will fail for that package; fix it with `sources map`.",
            new("runthat sources which Newtonsoft.Json --script report.cs")),
        Sources("test", "<name-or-url>", "Check that a feed answers.", "Prints ok or FAIL with the feed's answer.",
            new("runthat sources test nuget.org --script report.cs")),

        new("connection-list", "connection list", "Databases",
            ["runthat connection list [--json]", "runthat connection"],
            "List the database connections saved on this machine.",
            "Names and kinds only, never the strings. `connections` works too.",
            [Json],
            [new("runthat connection list --json")],
            Shape("connection list")),
        new("connection-add", "connection add", "Databases",
            ["runthat connection add <name> --provider <kind> [--connection-string <string>] [--replace]"],
            "Save a named connection string on this machine.",
            "The string never belongs in a command line (shell history, process lists, dumps): it's typed at the prompt with echo off, or piped on stdin. "
            + "Scripts declare `#:connection <name>` and open it with `await Db.<Name>.OpenAsync()`. Kinds: " + string.Join(", ", ConnectionStore.Providers) + ".",
            [new("-p, --provider", "<kind>", "The kind of database. Required."),
             new("--connection-string", "<string>", "The string itself, for when nothing can be piped. It's seen in shell history and process lists."),
             new("--replace", "", "Replace a connection that's already saved.")],
            [new("runthat connection add Sales --provider sqlserver", "Asks for the string, echo off."),
             new("Get-Content sales.txt | runthat connection add Sales --provider postgresql", Bash: "runthat connection add Sales --provider postgresql < sales.txt")]),
        new("connection-remove", "connection remove", "Databases",
            ["runthat connection remove <name>"],
            "Delete a saved connection.",
            "An unknown name exits 1.",
            [],
            [new("runthat connection remove Sales")]),
        new("db-drivers", "db drivers", "Databases",
            ["runthat db drivers [--json]"],
            "List the kinds of database and the driver package line each needs.",
            "A script pins the driver's #:package line; Db.<Name> is then that driver's connection type.",
            [Json],
            [new("runthat db drivers")],
            Shape("db drivers")),
        new("db-test", "db test", "Databases",
            ["runthat db test <connection> [--provider <kind>] [--json]"],
            "Open a connection and report the server version and how long it took.",
            "Says where the string came from. Exits 1 when it can't connect.",
            [Provider, Json],
            [new("runthat db test Sales")],
            Shape("db test")),
        new("db-schema", "db schema", "Databases",
            ["runthat db schema <connection> [--schema <name>] [--refresh] [--provider <kind>] [--json]"],
            "List a database's schemas, tables, views and columns.",
            "Reads only the catalog, never data. The schema is cached under the runthat home; --refresh reads it again.",
            [Schema, Refresh, Provider, Json],
            [new("runthat db schema Sales --schema dbo")],
            Shape("db schema")),
        new("db-record", "db record", "Databases",
            ["runthat db record <connection> <table> [--schema <name>] [--refresh] [--provider <kind>]"],
            "Print a C# record for one row of a table or view.",
            "The table is a name or schema.name.",
            [Schema, Refresh, Provider],
            [new("runthat db record Sales dbo.Orders")]),
        new("db-model", "db model", "Databases",
            ["runthat db model <connection> --script <script.cs> [--table <t>]... [--schema <name>] [--refresh] [--provider <kind>]",
             "runthat db model <connection> --script <script.cs> --remove"],
            "Save a database's tables into <script>.schema.json for the script's EF Core context.",
            "Builds use the saved model, never the database: commit it with the script. Without --table it takes every table and view (up to 100). "
            + "The script declares `#:connection <name> efcore` and pins the EF Core provider package.",
            [new(ScriptOption, "<script.cs>", "The script the model is saved next to. Required."),
             new("--table", "<t>", "A table or view to include, as name or schema.name.", Repeatable: true),
             Schema, Refresh, Provider,
             new("--remove", "", "Drop this connection's model from the file instead.")],
            [new("runthat db model Sales --script report.cs --table dbo.Orders --table dbo.Customers")]),

        new("mcp", "mcp", "Agents",
            ["runthat mcp [--folder <dir>]... [--read-only] [--timeout <seconds>]"],
            "Serve runthat's tools to an agent over the Model Context Protocol on stdio.",
            "The agent starts it and speaks JSON-RPC on stdin and stdout; logs go to stderr. The tools reach only the scripts in the folders given "
            + "(the current folder by default).",
            [new("--folder", "<dir>", "A folder whose scripts the tools may read, run and change. The first is the project's.", Repeatable: true),
             new("--read-only", "", "Offer only the tools that don't change anything."),
             new("--timeout", "<seconds>", "Cap on a single script run (default 120).")],
            [new("runthat mcp --folder scripts --read-only")]),
        new("help", "help", "Help",
            ["runthat help [<command>...]", "runthat help --json", "runthat --help"],
            "Show every command, one command's options and examples, or the whole catalog as JSON.",
            "`help sources` shows every sources command, `help sources add` that one.",
            [new("--json", "", "Write the whole catalog as JSON, MCP tools included (see JSON below).")],
            [new("runthat help db"), new("runthat help --json")],
            Shape("help")),
    ];

    /// <summary>
    /// HelpText prints each directive's first example, so every directive needs at least one. The
    /// joined lists come from ScriptParser and DatabaseProviders once, when the type is
    /// initialized.
    /// </summary>
    private static readonly CliDirective[] Directives =
    [
        new("#:package <Id>@<Version>", "A NuGet package pinned to an exact version. Floating versions and ranges are refused.",
            ["#:package Dapper@2.1.35"]),
        new("#:property <Name>=<Value>", "An MSBuild property for the script's project; the last line wins. runthat sets these itself, so a script can't: "
            + string.Join(", ", ScriptParser.ReservedProperties) + ".",
            ["#:property TargetFramework=net10.0", "#:property Nullable=disable"]),
        new("#:connection <Name> [<kind>] [efcore]", "A named database connection, from this machine's saved connections or RUNTHAT_CONNECTION_<NAME>: "
            + "`await Db.<Name>.OpenAsync()`, or with efcore `Db.<Name>.CreateContext()`. Kinds: " + string.Join(", ", DatabaseProviders.All.Select(static p => p.Id)) + ".",
            ["#:connection Sales", "#:connection Sales sqlserver efcore"]),
        new("#:sdk Microsoft.NET.Sdk", "The project's SDK. Only Microsoft.NET.Sdk is supported.", ["#:sdk Microsoft.NET.Sdk"]),
    ];

    private static readonly CliVariable[] Variables =
    [
        new("RUNTHAT_HOME", "Where runthat keeps script projects, saved connections and caches. Default: runthat in the local application data folder."),
        new("RUNTHAT_CONNECTION_<NAME>", "A connection's string; it wins over the saved one. The name upper-cased, other characters as _: main-db is RUNTHAT_CONNECTION_MAIN_DB."),
        new("RUNTHAT_DEBUGGER", "The netcoredbg debug uses, or the folder that holds it, when --debugger isn't given."),
        new("RUNTHAT_RESULTS_FILE", "Set for a run, the script appends its Dump() tables and queries to this file as NDJSON start, dump and query events."),
    ];

    /// <summary>
    /// Code is a string so the script's own exit code can sit in the table beside the numeric ones.
    /// </summary>
    private static readonly CliExitCode[] ExitCodes =
    [
        new("0", "Success."),
        new("1", "A runthat error, printed as `runthat: message` on stderr; also `runthat` with no arguments, after the help."),
        new("2", "A usage mistake: an unknown command or option, or a missing or extra argument."),
        new("script's", "run, debug and `runthat <script.cs>` return the script's own exit code."),
    ];

    /// <summary>What `runthat` and `runthat --help` print: every command, one line each, grouped.</summary>
    public static string HelpText()
    {
        var text = new StringBuilder();
        text.AppendLine("runthat runs C# scripts with pinned, locked NuGet packages.");
        text.AppendLine("Usage: runthat <command> [options], or runthat <script.cs> [args] to run a script.");
        // GroupBy keeps the order in which each area first appears in Commands, and an area's
        // commands in their listed order, even when they aren't next to each other.
        foreach (var area in Commands.GroupBy(static c => c.Area))
        {
            text.AppendLine().AppendLine(area.Key);
            // 21 columns fit the longest name, `sources clear-above` (19 characters), with two
            // spaces to spare; a longer name would run into its help text.
            foreach (var command in area) text.AppendLine($"  {command.Name,-21}{command.Help}");
        }

        text.AppendLine().AppendLine("Script lines");
        // Width 40 fits the longest syntax, the #:connection line (37 characters). Only the first
        // example is shown here; the JSON carries the rest.
        foreach (var directive in Directives) text.AppendLine($"  {directive.Syntax,-40}{directive.Examples[0]}");
        text.AppendLine().AppendLine("Environment");
        // Width 27 fits RUNTHAT_CONNECTION_<NAME> (25 characters).
        foreach (var variable in Variables) text.AppendLine($"  {variable.Name,-27}{variable.Description}");
        text.AppendLine().AppendLine("Exit codes");
        // Width 10 fits `script's` (8 characters).
        foreach (var exit in ExitCodes) text.AppendLine($"  {exit.Code,-10}{exit.Meaning}");
        text.AppendLine().AppendLine("`runthat help <command>` shows one command's options and examples; `runthat help --json` writes all of it.");
        return text.ToString();
    }

    /// <summary>
    /// The commands `help &lt;words&gt;` names: the one with that name and those under it, so `sources` gives every
    /// sources command. None is an empty list.
    /// </summary>
    public static IReadOnlyList<CliCommand> Find(IReadOnlyList<string> words)
    {
        // `connections` is the same command as `connection`, as Program accepts both.
        var name = string.Join(' ', words.Select(static (word, i) => i == 0 && word.Equals("connections", StringComparison.OrdinalIgnoreCase) ? "connection" : word));
        // A name matches itself, or any longer name that continues after a space, ignoring case.
        // So `sources` finds `sources` and every `sources <action>`, while `source` finds nothing.
        // No words join into an empty name, which matches no command.
        return [.. Commands.Where(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase) || c.Name.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase))];
    }

    /// <summary>One command's usage, description, options and examples; for mcp, also its tools.</summary>
    public static string CommandHelp(CliCommand command)
    {
        var text = new StringBuilder();
        text.AppendLine($"runthat {command.Name}: {command.Help}");
        foreach (var usage in command.Usage) text.AppendLine("  " + usage);
        // Actions such as enable and disable have an empty description; the blank line and the
        // paragraph are then left out.
        if (command.Description.Length > 0) text.AppendLine().AppendLine(command.Description);
        if (command.Options.Length > 0)
        {
            // Options are padded to the widest spelled option plus two. For search the widest is
            // `--script <script.cs>` (20 characters), so every option is padded to 22. The Length
            // check above keeps Max off an empty list, where it would throw.
            var width = command.Options.Max(static o => Spelled(o).Length) + 2;
            text.AppendLine().AppendLine("Options:");
            foreach (var option in command.Options) text.AppendLine("  " + Spelled(option).PadRight(width) + option.Description);
        }

        // Only commands built with a Shape carry a contract; the others print no JSON section.
        if (command.Json is not null) text.AppendLine().AppendLine("JSON: " + command.Json);
        // The tool list is read from the tool classes on each call, not stored in the command.
        if (command.Name == "mcp")
        {
            text.AppendLine().AppendLine("Tools (--read-only offers only the read-only ones):");
            // Both status words are padded to 11 characters, so the titles line up.
            foreach (var tool in McpTools()) text.AppendLine($"  {tool.Name,-19}{(tool.ReadOnly ? "read-only  " : "changes    ")}{tool.Title}");
        }

        // Every command in the catalog has at least one example, so this heading never stands
        // empty.
        text.AppendLine().AppendLine("Examples:");
        foreach (var example in command.Examples)
        {
            // A note follows its command after four spaces. A bash variant, when given, goes on
            // its own line marked (bash).
            text.AppendLine("  " + example.Command + (example.Note is null ? "" : "    " + example.Note));
            if (example.Bash is not null) text.AppendLine("  " + example.Bash + "    (bash)");
        }

        return text.ToString();
    }

    /// <summary>`help --json`: the whole catalog, MCP tools included.</summary>
    public static string ToJson() => PackageJson.Serialize(new
    {
        Commands,
        Directives,
        Variables,
        ExitCodes,
        JsonContracts,
        McpTools = McpTools(),
    });

    /// <summary>
    /// Spelled as in usage: `--break &lt;line&gt;...` for a repeatable option with a value,
    /// `--json` for a plain switch.
    /// </summary>
    private static string Spelled(CliOption option)
        => option.Name + (option.Value.Length > 0 ? " " + option.Value : "") + (option.Repeatable ? "..." : "");

    /// <summary>
    /// First throws when no contract has exactly this command name, case included. Commands calls
    /// this during static initialization, so a missing or misspelled contract makes every member of
    /// the type fail. A new command with JSON needs its contract added to JsonContracts first.
    /// </summary>
    private static string Shape(string command) => JsonContracts.First(c => c.Command == command).Shape;

    /// <summary>One sources action: all take --script and --json; add and remove also --user.</summary>
    private static CliCommand Sources(string action, string arguments, string help, string description, CliExample example, params CliOption[] more)
        => new("sources-" + action, "sources " + action, "Packages",
            [$"runthat sources {action} {arguments} --script <script.cs> [--json]"],
            help, description, [SourcesScript, .. more, Json], [example], Shape("sources " + action));

    /// <summary>The MCP tools, read from the [McpServerTool] and [Description] attributes of the tool classes.</summary>
    private static CliMcpTool[] McpTools()
        => [.. new[] { typeof(ReadTools), typeof(ChangeTools) }
            .SelectMany(static type => type.GetMethods().OrderBy(static m => m.MetadataToken))
            .Select(static method => (Method: method, Tool: method.GetCustomAttribute<McpServerToolAttribute>()))
            .Where(static m => m.Tool is not null)
            .Select(static m => new CliMcpTool(
                m.Tool!.Name ?? m.Method.Name,
                m.Tool.Title,
                m.Tool.ReadOnly,
                // The attribute reads Destructive as true unless set, which only means something for a tool that changes things.
                !m.Tool.ReadOnly && m.Tool.Destructive,
                m.Method.GetCustomAttribute<DescriptionAttribute>()?.Description,
                [.. m.Method.GetParameters()
                    .Where(static p => p.ParameterType != typeof(CancellationToken))
                    .Select(static p => new CliMcpParameter(p.Name!, TypeName(p.ParameterType), !p.HasDefaultValue,
                        p.GetCustomAttribute<DescriptionAttribute>()?.Description ?? ""))]))];

    /// <summary>
    /// A nullable value type reads as its inner type, so int? shows as int; whether a parameter is
    /// required comes from its default value instead. Arrays recurse on the element: string[] stays
    /// string[], and int?[] becomes int[]. Any other type uses the runtime's short name, so long
    /// reads Int64 and a generic type keeps its backtick and arity, as in List`1. A nullable
    /// reference type is the same Type as the plain one, so string? reads string.
    /// </summary>
    private static string TypeName(Type type)
        => Nullable.GetUnderlyingType(type) is { } inner ? TypeName(inner)
            : type.IsArray ? TypeName(type.GetElementType()!) + "[]"
            : type == typeof(string) ? "string"
            : type == typeof(int) ? "int"
            : type == typeof(bool) ? "bool"
            : type.Name;
}
