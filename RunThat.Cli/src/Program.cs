/*
 * Runs the runthat command line by dispatching on the first argument to one branch per command.
 * Each branch copies the remaining arguments into a list, strips its known flags with List.Remove
 * and its valued options with TakeOption, which both change that list, and then requires exactly
 * the positional words it expects to be left. Usage mistakes go through Fail and exit with 2. A
 * RunThatException thrown anywhere inside the dispatch, including by TakeOption when an option has
 * no value, is caught in Main and exits with 1. Help, Connections, Sources and Debug follow the
 * same strip-then-check pattern for their own subcommands.
 */
using RunThat.Database;
using RunThat.Cli;
using RunThat.Engine;
using RunThat.Engine.Debugging;
using RunThat.Mcp;

/// <summary>
/// The runthat command line: export, publish, run, unpack, check, lock, import, info, search, mcp.
/// </summary>
internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // With no arguments the help text is printed but the exit code is 1, because no command
        // actually ran.
        if (args.Length == 0)
        {
            Console.Write(CommandCatalog.HelpText());
            return 1;
        }

        var command = args[0];
        // Help is answered before the engine is built, so asking for help never touches the
        // workspace.
        if (command is "-h" or "--help" or "help")
            return Help([.. args.Skip(1)]);

        // One engine serves every branch below; its diagnostics go to stderr so stdout stays free
        // for command output such as JSON.
        var engine = new ScriptEngine(Console.Error) { ModelSource = new CachedSchemaModelSource(Workspace.Default()) };
        try
        {
            switch (command)
            {
                case "mcp":
                {
                    var rest = args.Skip(1).ToList();
                    // Remove takes out only the first occurrence, so a repeated flag stays behind
                    // and is reported as unknown by the leftover check.
                    var readOnly = rest.Remove("--read-only");
                    var timeout = TakeOption(rest, "--timeout");
                    var folders = new List<string>();
                    while (TakeOption(rest, "--folder") is string folder) folders.Add(folder);
                    if (rest.Count > 0) return Fail($"Unknown mcp option '{rest[0]}'.");
                    // The text is validated here, so the int.Parse used for RunTimeout below only
                    // runs on text this check has accepted; without --timeout the run timeout is
                    // two minutes.
                    if (timeout is not null && (!int.TryParse(timeout, out var seconds) || seconds <= 0))
                        return Fail("--timeout needs a number of seconds, for example --timeout 120.");

                    var settings = new McpSettings
                    {
                        Folders = folders.Count > 0 ? folders : [Environment.CurrentDirectory],
                        ReadOnly = readOnly,
                        RunTimeout = timeout is null ? TimeSpan.FromMinutes(2) : TimeSpan.FromSeconds(int.Parse(timeout))
                    };
                    return await RunThatMcpServer.RunAsync(settings);
                }

                case "info":
                {
                    var rest = args.Skip(1).ToList();
                    var json = rest.Remove("--json");
                    var script = TakeOption(rest, "--script");
                    var version = TakeOption(rest, "--version");
                    // Exactly one positional word must remain. A leftover "--" word is named as an
                    // unknown option; otherwise a generic usage line is shown, for example for
                    // `info A B`.
                    if (rest.Count != 1 || rest[0].StartsWith("--"))
                        return Fail(rest.FirstOrDefault(static a => a.StartsWith("--")) is { } oddInfo
                            ? $"Unknown info option '{oddInfo}'."
                            : "info needs one package id, for example: runthat info Newtonsoft.Json");
                    // WorkFolder throws when --script names a missing file, which Main turns into
                    // exit code 1.
                    var result = await PackageSearch.InfoAsync(rest[0], WorkFolder(script), version);
                    Console.Write(json ? PackageJson.Serialize(result) + Environment.NewLine : PackageSearchText.Info(result));
                    return 0;
                }

                case "search":
                {
                    var rest = args.Skip(1).ToList();
                    var json = rest.Remove("--json");
                    var prerelease = rest.Remove("--prerelease");
                    var script = TakeOption(rest, "--script");
                    var take = TakeOption(rest, "--take");
                    // Without --take the search asks for 20 results.
                    if (take is not null && (!int.TryParse(take, out var takeCount) || takeCount <= 0))
                        return Fail("--take needs a number, for example --take 20.");
                    // All remaining words form one query: `runthat search json schema` searches
                    // for "json schema".
                    if (rest.Count == 0 || rest.Any(static a => a.StartsWith("--")))
                        return Fail(rest.FirstOrDefault(static a => a.StartsWith("--")) is { } badOption
                            ? $"Unknown search option '{badOption}'."
                            : "search needs some words, for example: runthat search json");

                    var result = PackageSearch.Search(string.Join(' ', rest), WorkFolder(script), prerelease, take is null ? 20 : int.Parse(take));
                    Console.Write(json ? PackageJson.Serialize(result) + Environment.NewLine : PackageSearchText.Search(result));
                    return 0;
                }

                case "run":
                {
                    var rest = args.Skip(1).ToList();
                    // --frozen counts only when it appears before a "--" separator, and && keeps
                    // Remove from running otherwise. For `run a.cs -- --frozen` the flag stays and
                    // goes to the script.
                    var frozen = rest.TakeWhile(static a => a != "--").Contains("--frozen") && rest.Remove("--frozen");
                    if (rest.Count == 0) return Fail("run needs a script, for example: runthat run report.cs");
                    // The first word is the script; Rest drops one leading "--", so `run a.cs --
                    // x` and `run a.cs x` both pass ["x"].
                    return engine.Run(rest[0], Rest(rest.Skip(1)), frozen);
                }

                case "debug":
                    return Debug(engine, args.Skip(1).ToList());

                case "lock":
                    // lock accepts exactly one script and no options.
                    return args.Length == 2
                        ? engine.Lock(args[1])
                        : Fail("lock needs exactly one script, for example: runthat lock report.cs");

                case "check":
                {
                    var rest = args.Skip(1).ToList();
                    // --source is optional and is null when absent.
                    var source = TakeOption(rest, "--source");
                    return rest.Count == 1
                        ? engine.Check(rest[0], source)
                        : Fail("check needs exactly one script, for example: runthat check report.cs");
                }

                case "sources":
                    return await Sources(engine, args.Skip(1).ToList());

                case "export":
                {
                    var rest = args.Skip(1).ToList();
                    // When both -o and --output are given, -o wins and the leftover --output pair
                    // makes the count check fail.
                    var output = TakeOption(rest, "-o") ?? TakeOption(rest, "--output");
                    if (rest.Count != 1) return Fail("export needs exactly one script, for example: runthat export report.cs -o dist");
                    engine.Export(rest[0], output);
                    return 0;
                }

                case "publish":
                {
                    var rest = args.Skip(1).ToList();
                    var output = TakeOption(rest, "-o") ?? TakeOption(rest, "--output");
                    var runtime = TakeOption(rest, "-r") ?? TakeOption(rest, "--runtime");
                    // PublishOptions receives the negation of --framework-dependent as its third
                    // argument.
                    var frameworkDependent = rest.Remove("--framework-dependent");
                    var singleFile = rest.Remove("--single-file");
                    if (rest.Count != 1) return Fail("publish needs exactly one script, for example: runthat publish report.cs -r linux-x64");
                    engine.Publish(rest[0], new PublishOptions(output, runtime, !frameworkDependent, singleFile));
                    return 0;
                }

                case "unpack":
                {
                    var rest = args.Skip(1).ToList();
                    var force = rest.Remove("--force");
                    if (rest.Count != 1) return Fail("unpack needs exactly one exported script, for example: runthat unpack report.cs");
                    engine.Unpack(rest[0], force);
                    return 0;
                }

                case "import":
                {
                    var rest = args.Skip(1).ToList();
                    var output = TakeOption(rest, "-o") ?? TakeOption(rest, "--output");
                    var force = rest.Remove("--force");
                    var noLock = rest.Remove("--no-lock");
                    var pins = new List<PackageRef>();
                    while (TakeOption(rest, "--pin") is string pin)
                    {
                        var at = pin.IndexOf('@');
                        if (at <= 0 || at == pin.Length - 1)
                            return Fail($"--pin needs a package and version, for example --pin Dapper@2.1.35 (got '{pin}').");
                        pins.Add(new PackageRef(pin[..at], pin[(at + 1)..]));
                    }
                    if (rest.Count != 1) return Fail("import needs exactly one .linq file, for example: runthat import report.linq");

                    // Locking runs unless --no-lock is given. A lock error yields exit 1 even
                    // though the import itself returned a result.
                    var result = engine.Import(rest[0], new ImportOptions(output, pins, force, Lock: !noLock));
                    return result.LockError is null ? 0 : 1;
                }

                case "db":
                    // Fail is passed in so db subcommands report usage errors with the same
                    // message format and exit code 2.
                    return await DbCommands.RunAsync(args.Skip(1).ToList(), Fail);

                case "connection" or "connections":
                    return Connections(engine.Connections, args.Skip(1).ToList());

                // Only the literal ".cs" suffix is checked, ignoring case. This shortcut never
                // freezes, and the following arguments are passed through Rest.
                default:
                    // anything that ends in .cs is a script: `runthat report.cs` means `runthat run report.cs`
                    if (args[0].EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
                        return engine.Run(args[0], Rest(args.Skip(1)), false);
                    return Fail($"Unknown command '{args[0]}'.");
            }
        }
        catch (RunThatException error)
        {
            Console.Error.WriteLine("runthat: " + error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Answers `help`, `help <command...>` and `help --json` from the command catalog. Returns an exit code.
    /// </summary>
    internal static int Help(List<string> rest)
    {
        // --json is taken out first, so any other word that starts with '-' is an unknown option.
        var json = rest.Remove("--json");
        var oddOption = rest.FirstOrDefault(static a => a.StartsWith('-'));
        if (oddOption is not null)
            return Fail($"Unknown help option '{oddOption}'.");

        if (json)
        {
            // --json prints the whole catalog, so it can't be combined with command names.
            if (rest.Count > 0) return Fail("help --json writes every command; leave out the command name.");
            Console.WriteLine(CommandCatalog.ToJson());
            return 0;
        }

        if (rest.Count == 0)
        {
            Console.Write(CommandCatalog.HelpText());
            return 0;
        }

        // All remaining words are given to Find together, so multi-word commands can be looked up.
        var commands = CommandCatalog.Find(rest);
        if (commands.Count == 0)
            return Fail($"There's no command '{string.Join(' ', rest)}'. Run `runthat --help` to see them all.");

        // Each matched command's help is separated by a newline.
        Console.Write(string.Join(Environment.NewLine, commands.Select(CommandCatalog.CommandHelp)));
        return 0;
    }

    /// <summary>
    /// `runthat connection ...`: inventory connection strings and inspect where they resolve from. Returns an exit code.
    /// </summary>
    internal static int Connections(ConnectionStore store, List<string> rest)
    {
        // A bare `runthat connection` means list. The action word is removed so that rest holds
        // only its arguments.
        var action = rest.Count > 0 ? rest[0] : "list";
        if (rest.Count > 0) rest.RemoveAt(0);

        switch (action)
        {
            // list accepts nothing or exactly "--json"; any other argument makes this guard fail
            // and falls through to the default usage message.
            case "list" when rest.Count == 0 || (rest.Count == 1 && rest[0] == "--json"):
            {
                var connections = store.List();
                if (rest.Count == 1)
                {
                    // Each entry carries the name, the provider, the environment variable name
                    // derived from the connection name, and the store's report of where the value
                    // resolves from, written as indented JSON.
                    Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(
                        connections.Select(c => new { name = c.Name, provider = c.Provider,
                            environmentVariable = RunThat.ScriptSupport.Connections.EnvironmentVariableFor(c.Name), source = store.Source(c.Name) }),
                        new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                    return 0;
                }

                if (connections.Count == 0)
                {
                    Console.WriteLine("No connections on this machine. Add one with: runthat connection add <name> --provider <kind>");
                    return 0;
                }
                foreach (var connection in connections)
                    Console.WriteLine($"{connection.Name,-24} {connection.Provider}");
                return 0;
            }

            case "add":
            {
                // --provider is taken before -p, so if both are given the -p pair stays in rest
                // and fails the count check.
                var provider = TakeOption(rest, "--provider") ?? TakeOption(rest, "-p");
                var connectionString = TakeOption(rest, "--connection-string");
                var replace = rest.Remove("--replace");
                // Exactly one name must remain and a provider is required; the message lists
                // ConnectionStore.Providers.
                if (rest.Count != 1 || provider is null)
                    return Fail("connection add needs a name and a provider, for example: runthat connection add Sales --provider sqlserver (" + string.Join(", ", ConnectionStore.Providers) + ")");

                // the string never belongs in a command line (shell history, process lists, dumps): typed at the
                // prompt with echo off, piped on stdin, or passed with --connection-string
                if (connectionString is null)
                {
                    // The prompt goes to stderr and is shown only at an interactive console.
                    if (!Console.IsInputRedirected) Console.Error.Write($"Connection string for {rest[0]}: ");
                    // Piped input is read to the end, otherwise the key-by-key reader is used. The
                    // value is trimmed, a leading U+FEFF byte order mark is stripped (Trim does
                    // not treat it as whitespace), and it is trimmed again for whitespace after
                    // the mark.
                    connectionString = (Console.IsInputRedirected ? Console.In.ReadToEnd() : ReadSecret()).Trim().TrimStart('\uFEFF').Trim();
                }

                store.Add(rest[0], provider, connectionString, replace);
                // The lowercased provider picks the hint: "other" points to Connections.Get, any
                // other kind points to the typed Db accessor built by
                // TypedConnections.IdentifierFor.
                var kind = provider.ToLowerInvariant();
                Console.Error.WriteLine(kind == "other"
                    ? $"Saved connection {rest[0]} (other). Scripts declare `#:connection {rest[0]}` and read the string with Connections.Get(\"{rest[0]}\") for their own driver."
                    : $"Saved connection {rest[0]} ({kind}). Scripts declare `#:connection {rest[0]}`, pin the driver (`runthat db drivers` lists the package line) and open it with `await Db.{TypedConnections.IdentifierFor(rest[0])}.OpenAsync()`.");
                return 0;
            }

            // An unknown name throws rather than calling Fail, so it exits with 1 instead of 2;
            // remove with any other argument count falls to the default usage message.
            case "remove" when rest.Count == 1:
                if (!store.Remove(rest[0]))
                    throw new RunThatException($"There's no connection named '{rest[0]}'. See them with `runthat connection list`.");
                Console.Error.WriteLine($"Removed connection {rest[0]}.");
                return 0;

            default:
                return Fail("Use `runthat connection list`, `runthat connection add <name> --provider <kind>` or `runthat connection remove <name>`.");
        }
    }

    /// <summary>
    /// `runthat sources ...`: read and change the feeds a script's restore uses, in the same nuget.config files dotnet restore
    /// reads. Returns an exit code; with --json the report (or the probe result) is one JSON object.
    /// </summary>
    internal static async Task<int> Sources(ScriptEngine engine, List<string> rest)
    {
        // --json is removed wherever it appears and applies to both the report mode and every
        // action.
        var json = rest.Remove("--json");
        string[] actions = ["add", "remove", "enable", "disable", "map", "unmap", "clear-above", "which", "test"];
        // When the first word isn't an action, the command is the report for a single script and
        // needs exactly one non-option word.
        if (rest.Count == 0 || !actions.Contains(rest[0]))
        {
            if (rest.Count != 1 || rest[0].StartsWith("--"))
                return Fail("sources needs exactly one script, for example: runthat sources report.cs, or an action: " + string.Join(", ", actions));
            if (json)
            {
                var report = engine.ReadSources(rest[0]);
                Console.WriteLine(PackageJson.Serialize(report));
                // The JSON report exits with 1 when any package has no source, so scripts can test
                // the result.
                return report.Packages.All(p => p.Sources.Count > 0) ? 0 : 1;
            }
            return engine.Sources(rest[0], Console.Out);
        }

        var action = rest[0];
        rest.RemoveAt(0);

        // Action mode takes its script from --script instead of a positional word.
        var script = TakeOption(rest, "--script");
        var user = rest.Remove("--user");
        // Leftover "--" words are rejected before the --user and --script rules are checked.
        var oddSourcesOption = rest.FirstOrDefault(static a => a.StartsWith("--"));
        if (oddSourcesOption is not null)
            return Fail($"Unknown sources {action} option '{oddSourcesOption}'.");
        if (user && action is not ("add" or "remove"))
            return Fail("--user only works with `sources add` and `sources remove`.");
        if (script is null)
            return Fail($"sources {action} needs --script <script.cs>, the script whose nuget.config to use.");

        // Arms are tried in order. Each guard arm returns Fail's code when the word count is
        // outside its range; otherwise Arity yields null and the next arm runs the action. The
        // final arms handle "test", the only listed action without a named arm.
        return action switch
        {
            "add" when Arity(2, 2, "<name> <url-or-folder> [--user]") is { } bad => bad,
            "add" => Report(engine.AddSource(script, rest[0], rest[1], user), json),

            "remove" when Arity(1, 1, "<name> [--user]") is { } bad => bad,
            "remove" => Report(engine.RemoveSource(script, rest[0], user), json),

            "enable" or "disable" when Arity(1, 1, "<name>") is { } bad => bad,
            "enable" or "disable" => Report(engine.SetSourceEnabled(script, rest[0], enabled: action == "enable"), json),

            "map" when Arity(2, 2, "<pattern> <feed>") is { } bad => bad,
            "map" => Report(engine.MapPackage(script, rest[0], rest[1]), json),

            "unmap" when Arity(1, 2, "<pattern> [<feed>]") is { } bad => bad,
            "unmap" => Report(engine.UnmapPackage(script, rest[0], rest.Count > 1 ? rest[1] : null), json),

            "clear-above" when rest.Count != 1 || rest[0] is not ("on" or "off") =>
                Fail("Usage: runthat sources clear-above on|off --script <script.cs>"),
            "clear-above" => Report(engine.ClearAbove(script, rest[0] == "on"), json),

            "which" when Arity(1, 1, "<package-id>") is { } bad => bad,
            "which" => Echo(engine.WhichSource(script, rest[0]), result =>
                !json ? $"{result.Id}: {(result.Feeds.Count == 0 ? "no feed" : string.Join(", ", result.Feeds))}{Environment.NewLine}{result.Reason}" : PackageJson.Serialize(result)),

            _ when Arity(1, 1, "<name-or-url>") is { } bad => bad,
            _ => Echo(await engine.TestSourceAsync(script, rest[0]), result =>
                !json ? $"{(result.Ok ? "ok" : "FAIL")}  {result.Name ?? result.Url}: {result.Message}" : PackageJson.Serialize(result))
        };

        // This local function reads the captured rest and action, so it must be called after the
        // action word is removed.
        int? Arity(int min, int max, string example)
            => rest.Count < min || rest.Count > max
                ? Fail($"Usage: runthat sources {action} {example} --script <script.cs>")
                : null;
    }

    /// <summary>
    /// With --json the whole result is printed as JSON; otherwise the message is printed, then each
    /// note prefixed with "note: ". The exit code is 0 either way.
    /// </summary>
    private static int Report(SourcesChangeResult result, bool json)
    {
        if (json)
        {
            Console.WriteLine(PackageJson.Serialize(result));
            return 0;
        }

        Console.WriteLine(result.Message);
        foreach (var note in result.Notes) Console.WriteLine("note: " + note);
        return 0;
    }

    /// <summary>
    /// Prints the rendered result and always returns 0, so these actions report success whatever
    /// the result says.
    /// </summary>
    private static int Echo<T>(T result, Func<T, string> render)
    {
        Console.WriteLine(render(result));
        return 0;
    }

    /// <summary>
    /// `runthat debug ...`: run a script under the engine's debugger, printing each breakpoint hit. Returns an exit code.
    /// </summary>
    internal static int Debug(ScriptEngine engine, List<string> rest)
    {
        // `--` separates our own debug options from the arguments for the run
        var separator = rest.IndexOf("--");
        // Words after the first "--" belong to the script; without a separator, before is rest
        // itself rather than a copy.
        var scriptArgs = separator >= 0 ? rest.Skip(separator + 1).ToList() : [];
        var before = separator >= 0 ? rest.Take(separator).ToList() : rest;

        var frozen = before.Remove("--frozen");
        var json = before.Remove("--json");
        var dap = before.Remove("--dap");
        var debuggerPath = TakeOption(before, "--debugger");
        var maxHitsText = TakeOption(before, "--max-hits");

        var breakpoints = new List<int>();
        // Every --break pair is drained, and each value must be a positive line number.
        while (TakeOption(before, "--break") is { } positionText)
        {
            if (!int.TryParse(positionText, out var position) || position <= 0)
                return Fail($"--break needs a line number, for example --break 12 (got '{positionText}').");
            breakpoints.Add(position);
        }

        // The default comes from DebugJson.DefaultMaxHits; on a parse failure the value written by
        // TryParse is never used, because Fail returns first.
        var maxHits = DebugJson.DefaultMaxHits;
        if (maxHitsText is not null && (!int.TryParse(maxHitsText, out maxHits) || maxHits <= 0))
            return Fail("--max-hits needs a number, for example --max-hits 10.");

        // After the options are stripped, the first remaining word must be the script.
        if (before.Count == 0 || before[0].StartsWith("--"))
            return Fail(before.FirstOrDefault(static a => a.StartsWith("--")) is { } bad
                ? $"Unknown debug option '{bad}'."
                : "debug needs a script, for example: runthat debug report.cs --break 12");
        var script = before[0];
        // Positional words after the script that start with "--" are refused, since they could be
        // mistyped debug options.
        if (before.Skip(1).FirstOrDefault(static a => a.StartsWith("--")) is { } trailing)
            return Fail($"Unknown debug option '{trailing}'. Put script arguments that start with a dash after `--`.");
        // Positional words after the script come before the words after "--": `debug a.cs x -- y`
        // gives ["x", "y"].
        scriptArgs.InsertRange(0, before.Skip(1));

        // `--dap` turns runthat into a Debug Adapter Protocol server on stdio
        if (dap)
        {
            // In adapter mode the client sets breakpoints and limits, so these options conflict.
            if (json || breakpoints.Count > 0 || maxHitsText is not null)
                return Fail("--dap can't be combined with --break, --max-hits or --json: the client sets breakpoints itself.");
            // Standard input and output carry the protocol messages, so nothing else may be
            // written to stdout in this mode.
            return engine.DebugAdapter(script, scriptArgs, frozen, debuggerPath, Console.OpenStandardInput(), Console.OpenStandardOutput());
        }

        // In JSON mode no callbacks are given, so nothing is streamed and only the final report is
        // printed. In text mode script output goes to stdout or stderr by its isError flag, and
        // each hit is printed as it happens.
        var callbacks = json ? null : new DebugCallbacks(
            static (text, isError) => { if (isError) Console.Error.Write(text); else Console.Out.Write(text); },
            static (hit, number) => Console.Out.Write(DebugText.Hit(hit, number)),
            static error => Console.Error.Write(DebugText.Error(error)));

        var options = new DebugOptions(maxHits, debuggerPath);
        var report = engine.Debug(script, scriptArgs, breakpoints, frozen, options, callbacks);

        if (json)
            Console.WriteLine(DebugJson.Serialize(report));
        else
        {
            // Breakpoints the debugger never verified are reported on stderr after the run.
            foreach (var breakpoint in report.Breakpoints.Where(static b => !b.Verified))
                Console.Error.WriteLine($"runthat: the breakpoint on line {breakpoint.Line} was never hit: there's no code on that line{(breakpoint.Message is null ? "" : " (" + breakpoint.Message + ")")}.");
            if (report.HitLimitReached)
                Console.Error.WriteLine($"runthat: stopped recording after {maxHits} breakpoint hits (--max-hits); the script ran on without breakpoints.");
        }

        // The debug command exits with the exit code held in the run's report.
        return report.ExitCode;
    }

    /// <summary>Reads a line without echoing it back.</summary>
    internal static string ReadSecret()
    {
        var secret = new System.Text.StringBuilder();
        while (true)
        {
            // intercept: true keeps the key from being echoed.
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter) break;
            if (key.Key == ConsoleKey.Backspace)
            {
                // Backspace on an empty buffer does nothing.
                if (secret.Length > 0) secret.Length--;
                continue;
            }
            // Control characters such as Tab or Escape are dropped.
            if (!char.IsControl(key.KeyChar)) secret.Append(key.KeyChar);
        }
        // Enter was not echoed, so the newline is written to stderr to end the prompt line.
        Console.Error.WriteLine();
        return secret.ToString();
    }

    /// <summary>
    /// Resource lookups start in the script's own folder, which is where its nuget.config lives.
    /// </summary>
    internal static string WorkFolder(string? script)
    {
        // Without --script, lookups use the current directory; otherwise the file must exist and
        // its folder is returned.
        if (script is null) return Environment.CurrentDirectory;

        var full = Path.GetFullPath(script);
        if (!File.Exists(full)) throw new RunThatException($"{script} wasn't found.");
        return Path.GetDirectoryName(full)!;
    }

    /// <summary>
    /// Usage errors exit with 2, distinct from the 1 used for failures caught in Main.
    /// </summary>
    internal static int Fail(string message)
    {
        Console.Error.WriteLine($"runthat: {message}");
        Console.Error.WriteLine("Run `runthat --help` for usage.");
        return 2;
    }

    /// <summary>
    /// Removes a "--name value" pair from the list and returns the value, or null when the option wasn't given.
    /// </summary>
    internal static string? TakeOption(List<string> list, string name)
    {
        // Only the first occurrence is taken, so a repeated option leaves its later pair in the
        // list. For ["a", "--take", "5"] it returns "5" and leaves ["a"].
        var index = list.IndexOf(name);
        if (index < 0) return null;

        // An option given as the last word has no value, so this throws and Main exits with 1.
        if (index == list.Count - 1) throw new RunThatException($"{name} needs a value.");

        var value = list[index + 1];
        list.RemoveRange(index, 2);
        return value;
    }

    /// <summary>
    /// Arguments after a script's "--" marker belong to the script, everything before it is ours.
    /// </summary>
    internal static string[] Rest(IEnumerable<string> rest)
    {
        var list = rest.ToList();
        // Only one leading "--" is dropped, so ["--", "-v", "--"] becomes ["-v", "--"].
        if (list.Count > 0 && list[0] == "--") list.RemoveAt(0);
        return list.ToArray();
    }
}
