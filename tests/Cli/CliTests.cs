using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace RunThat.Tests.Cli;

/// <summary>Runs the built runthat executable as a user would: arguments, stdin, exit code, stdout and stderr, with the test folder's own runthat home.</summary>
public class CliTests
{
    /// <summary>RunThat.Cli's output for this build configuration, found from the folder that holds runthat.sln.</summary>
    private static readonly string Executable = Path.Combine(RepositoryRoot(), "RunThat.Cli", "bin",
#if DEBUG
        "Debug",
#else
        "Release",
#endif
        "net10.0", OperatingSystem.IsWindows() ? "runthat.exe" : "runthat");

    [Fact]
    public void Help_lists_every_command_shows_one_and_refuses_what_isnt_one()
    {
        using var folder = new TestFolder();

        var bare = Runthat(folder, null);
        var help = Runthat(folder, null, "--help");
        var one = Runthat(folder, null, "help", "sources", "add");
        var none = Runthat(folder, null, "help", "sources", "nothing");
        var unknown = Runthat(folder, null, "frobnicate");

        // Bare runthat prints the same overview as --help but exits 1.
        Assert.Equal((1, help.Out), (bare.Code, bare.Out));
        Assert.Equal(0, help.Code);
        foreach (var name in new[] { "run", "sources clear-above", "connection add", "db model", "mcp" })
            Assert.Contains("  " + name + " ", help.Out);
        Assert.Equal(0, one.Code);
        Assert.Contains("runthat sources add <name> <url-or-folder>", one.Out);
        Assert.Contains("--user", one.Out);
        Assert.DoesNotContain("sources remove", one.Out);
        Assert.Equal(2, none.Code);
        Assert.Contains("There's no command 'sources nothing'", none.Err);
        Assert.Equal((2, ""), (unknown.Code, unknown.Out));
        Assert.Contains("Unknown command 'frobnicate'", unknown.Err);
    }

    [Fact]
    public void Help_json_is_the_whole_catalog_with_every_command_and_the_mcp_tools()
    {
        using var folder = new TestFolder();

        var (code, output, _) = Runthat(folder, null, "help", "--json");

        Assert.Equal(0, code);
        var catalog = JsonDocument.Parse(output).RootElement;
        // Every command and sub-command Program.Main, Sources, Connections and DbCommands accept.
        string[] expected =
        [
            "check", "connection add", "connection list", "connection remove", "db drivers", "db model", "db record", "db schema", "db test",
            "debug", "export", "help", "import", "info", "lock", "mcp", "publish", "run", "search", "sources", "sources add", "sources clear-above",
            "sources disable", "sources enable", "sources map", "sources remove", "sources test", "sources unmap", "sources which", "unpack",
        ];
        Assert.Equal(expected, catalog.GetProperty("commands").EnumerateArray().Select(c => c.GetProperty("name").GetString()).Order(StringComparer.Ordinal));
        var tools = catalog.GetProperty("mcpTools").EnumerateArray().ToList();
        Assert.Equal(21, tools.Count);
        Assert.Equal(8, tools.Count(t => t.GetProperty("readOnly").GetBoolean()));
        var runScript = tools.Single(t => t.GetProperty("name").GetString() == "run_script");
        Assert.True(runScript.GetProperty("destructive").GetBoolean());
        Assert.Equal(["path", "args"], runScript.GetProperty("parameters").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
    }

    [Fact]
    public void A_connection_piped_on_stdin_is_saved_listed_without_its_string_and_removed()
    {
        using var folder = new TestFolder();
        var connectionString = "Data Source=" + Path.Combine(folder.Path, "sales.db");

        var add = Runthat(folder, connectionString + Environment.NewLine, "connection", "add", "Sales", "--provider", "sqlite");
        var list = Runthat(folder, null, "connection", "list", "--json");
        var test = Runthat(folder, null, "db", "test", "Sales", "--json");
        var remove = Runthat(folder, null, "connection", "remove", "Sales");
        var again = Runthat(folder, null, "connection", "remove", "Sales");
        var after = Runthat(folder, null, "connections", "list", "--json");

        Assert.Equal(0, add.Code);
        Assert.Contains("Saved connection Sales (sqlite)", add.Err);
        Assert.Equal(0, list.Code);
        var saved = Assert.Single(JsonDocument.Parse(list.Out).RootElement.EnumerateArray());
        Assert.Equal("sqlite", saved.GetProperty("provider").GetString());
        Assert.Equal("RUNTHAT_CONNECTION_SALES", saved.GetProperty("environmentVariable").GetString());
        Assert.Equal("this machine's saved connections", saved.GetProperty("source").GetString());
        Assert.DoesNotContain("Data Source", list.Out);
        // The piped string arrived whole: the database opens with it.
        Assert.Equal(0, test.Code);
        Assert.True(JsonDocument.Parse(test.Out).RootElement.GetProperty("ok").GetBoolean(), test.Out);
        Assert.Equal(0, remove.Code);
        // An unknown name is a runtime failure (1), not a usage mistake (2).
        Assert.Equal(1, again.Code);
        Assert.Contains("There's no connection named 'Sales'", again.Err);
        Assert.Equal("[]", after.Out.Trim());
    }

    [Fact]
    public void Run_passes_the_words_after_the_separator_and_returns_the_scripts_exit_code()
    {
        using var folder = new TestFolder();
        var script = folder.Write("a.cs", """
            Console.WriteLine("args: " + string.Join("|", args));
            return args is ["x"] ? 7 : 3;
            """);

        var (code, output, error) = Runthat(folder, null, "run", script, "--", "x");

        Assert.True(code == 7, error);
        Assert.Contains("args: x", output);
    }

    [Fact]
    public void Mcp_serves_its_tools_over_stdio_and_only_the_read_only_ones_with_read_only()
    {
        using var folder = new TestFolder();
        folder.Write("hello.cs", "Console.WriteLine(\"hello\");");

        using (var server = McpServer(folder))
        {
            var tools = Request(server, 2, "tools/list", new { }).GetProperty("tools").EnumerateArray().ToList();
            var call = Request(server, 3, "tools/call", new { name = "list_scripts", arguments = new { } });
            server.StandardInput.Close();

            Assert.Equal(21, tools.Count);
            Assert.Contains(tools, t => t.GetProperty("name").GetString() == "save_script");
            Assert.False(call.TryGetProperty("isError", out var isError) && isError.GetBoolean(), call.ToString());
            Assert.Contains("hello.cs", call.GetProperty("content")[0].GetProperty("text").GetString());
            Assert.True(server.WaitForExit(30_000));
            Assert.Equal(0, server.ExitCode);
        }

        using (var readOnly = McpServer(folder, "--read-only"))
        {
            var tools = Request(readOnly, 2, "tools/list", new { }).GetProperty("tools").EnumerateArray().ToList();
            readOnly.StandardInput.Close();

            Assert.Equal(8, tools.Count);
            Assert.All(tools, t => Assert.True(t.GetProperty("annotations").GetProperty("readOnlyHint").GetBoolean()));
        }
    }

    /// <summary>Starts `runthat mcp` over the folder and completes the initialize handshake.</summary>
    private static Process McpServer(TestFolder folder, params string[] options)
    {
        var server = Start(folder, ["mcp", "--folder", folder.Path, .. options]);
        server.ErrorDataReceived += static (_, _) => { };
        server.BeginErrorReadLine();
        var initialized = Request(server, 1, "initialize",
            new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "runthat-tests", version = "1.0" } });
        Assert.Equal("runthat", initialized.GetProperty("serverInfo").GetProperty("name").GetString());
        Send(server, new { jsonrpc = "2.0", method = "notifications/initialized" });
        return server;
    }

    /// <summary>Sends one JSON-RPC request as a line on stdin and returns the result of the response with its id.</summary>
    private static JsonElement Request(Process server, int id, string method, object parameters)
    {
        Send(server, new { jsonrpc = "2.0", id, method, @params = parameters });
        while (true)
        {
            var line = server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).GetAwaiter().GetResult()
                ?? throw new InvalidOperationException("runthat mcp closed stdout before answering " + method + ".");
            var message = JsonDocument.Parse(line).RootElement;
            if (message.TryGetProperty("id", out var answered) && answered.ValueKind == JsonValueKind.Number && answered.GetInt32() == id)
                return message.TryGetProperty("result", out var result) ? result : throw new InvalidOperationException(line);
        }
    }

    private static void Send(Process server, object message)
    {
        server.StandardInput.WriteLine(JsonSerializer.Serialize(message));
        server.StandardInput.Flush();
    }

    /// <summary>Runs runthat to the end with <paramref name="input"/> piped on stdin (closed right away when null).</summary>
    private static (int Code, string Out, string Err) Runthat(TestFolder folder, string? input, params string[] args)
    {
        using var process = Start(folder, args);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (input is not null) process.StandardInput.Write(input);
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(300_000), "runthat " + string.Join(' ', args) + " didn't finish.");
        return (process.ExitCode, output.Result, error.Result);
    }

    private static Process Start(TestFolder folder, IEnumerable<string> args)
    {
        var start = new ProcessStartInfo(Executable)
        {
            WorkingDirectory = folder.Path,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            UseShellExecute = false,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["RUNTHAT_HOME"] = folder.Home;
        return Process.Start(start)!;
    }

    private static string RepositoryRoot()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "runthat.sln"))) return folder.FullName;
        throw new InvalidOperationException("runthat.sln wasn't found above " + AppContext.BaseDirectory + ".");
    }
}
