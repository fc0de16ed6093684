using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using RunThat.Engine;
using RunThat.Engine.Debugging;

namespace RunThat.Tests.Engine;

/// <summary>
/// These tests set a process-wide environment variable. xUnit doesn't run classes in the same
/// collection in parallel, so other Environment tests can't see the change.
/// </summary>
[Collection("Environment")]
public class DebugTests
{
    /// <summary>
    /// A scripted debugger: stops at the breakpoint STOPS times while one is set, then ENDING: exit (the exit code is
    /// the stops it didn't make), throw (an unhandled exception stop, then exit) or hang.
    /// </summary>
    private const string Peer = """
        #!/usr/bin/env bash
        export LC_ALL=C
        stops=STOPS ending=ENDING set=0 empty='{}'
        send() { printf 'Content-Length: %d\r\n\r\n%s' "${#1}" "$1"; }
        event() { send "{\"type\":\"event\",\"event\":\"$1\",\"body\":${2:-$empty}}"; }
        answer() { send "{\"type\":\"response\",\"request_seq\":$seq,\"command\":\"$command\",\"success\":true,\"body\":${1:-$empty}}"; }
        go() {
          if [ $set = 1 ] && [ $stops -gt 0 ]; then stops=$((stops-1)); event stopped '{"reason":"breakpoint","threadId":1}'
          elif [ $ending = throw ]; then ending=exit; event stopped '{"reason":"exception","threadId":1}'
          elif [ $ending = exit ]; then event exited "{\"exitCode\":$stops}"; event terminated
          fi
        }
        while :; do
          len=
          while IFS= read -r line && line=${line%$'\r'} && [ -n "$line" ]; do len=${line#*: }; done
          [ -n "$len" ] && IFS= read -r -N "$len" body || exit 0
          [[ $body =~ \"seq\":([0-9]+) ]] && seq=${BASH_REMATCH[1]}
          [[ $body =~ \"command\":\"([A-Za-z]+)\" ]] && command=${BASH_REMATCH[1]}
          case $command in
            setBreakpoints) if [[ $body == *'"line"'* ]]; then set=1; answer '{"breakpoints":[{"id":1,"verified":true,"line":2}]}'; else set=0; answer '{"breakpoints":[]}'; fi ;;
            configurationDone) answer; event output '{"category":"stdout","output":"hello\n"}'; go ;;
            continue) answer; go ;;
            stackTrace) answer '{"stackFrames":[{"id":7,"name":"Main","line":2,"source":{"path":"SCRIPT"}},{"id":8,"name":"[External Code]","line":0}]}' ;;
            scopes) answer '{"scopes":[{"name":"Locals","variablesReference":5}]}' ;;
            variables) answer '{"variables":[{"name":"login","type":"string","value":"password=hunter2","variablesReference":0}]}' ;;
            exceptionInfo) answer '{"exceptionId":"System.InvalidOperationException","description":"boom"}' ;;
            disconnect) answer; exit 0 ;;
            *) answer ;;
          esac
        done
        """;

    [Fact]
    public async Task Under_the_stand_in_a_debug_run_and_a_dap_session_give_the_scripts_output_and_exit_code()
    {
        using var folder = new TestFolder();
        // The script writes one line to stdout and one to stderr and returns 3, so each channel
        // and the exit code can be checked separately.
        var script = folder.Write("stand.cs", """
            Console.WriteLine("hi " + args[0]);
            Console.Error.WriteLine("oops");
            return 3;
            """);
        var engine = folder.Engine(new StringWriter());
        var errors = new StringBuilder();
        // The previous value is saved here and put back in finally; null means the variable was
        // unset.
        string? before = Environment.GetEnvironmentVariable(DebuggerLocator.EnvironmentVariable);
        Environment.SetEnvironmentVariable(DebuggerLocator.EnvironmentVariable, StandIn());
        try
        {
            var report = engine.Debug(script, ["x"], [1, 2], frozen: false, new DebugOptions(),
                new DebugCallbacks(Output: (text, isError) => { if (isError) errors.Append(text); }));

            Assert.Equal(3, report.ExitCode);
            Assert.Contains("hi x", report.Output);
            Assert.Contains("oops", errors.ToString());
            Assert.Equal([1, 2], report.Breakpoints.Select(b => b.Line));
            Assert.All(report.Breakpoints, b => Assert.False(b.Verified));
            Assert.All(report.Breakpoints, b => Assert.Contains("doesn't stop", b.Message));
            Assert.Empty(report.Hits);

            // The client's launch names no program: the adapter makes it the built script with its args.
            using var toAdapter = new AnonymousPipeServerStream(PipeDirection.Out);
            // Two anonymous pipes act as the adapter's stdin and stdout. The test writes requests
            // into toAdapter and reads replies from fromAdapter.
            using var adapterIn = new AnonymousPipeClientStream(PipeDirection.In, toAdapter.ClientSafePipeHandle);
            using var fromAdapter = new AnonymousPipeServerStream(PipeDirection.In);
            // adapterOut has no using. The session disposes it when DebugAdapter returns, which
            // ends fromAdapter's stream so that Read returns null instead of blocking.
            var adapterOut = new AnonymousPipeClientStream(PipeDirection.Out, fromAdapter.ClientSafePipeHandle);
            var session = Task.Run(() => { try { return engine.DebugAdapter(script, ["y"], false, null, adapterIn, adapterOut); } finally { adapterOut.Dispose(); } });
            Send(toAdapter, """{"seq":1,"type":"request","command":"initialize","arguments":{"adapterID":"coreclr"}}""");
            Send(toAdapter, """{"seq":2,"type":"request","command":"launch","arguments":{}}""");
            Send(toAdapter, """{"seq":3,"type":"request","command":"configurationDone"}""");
            var output = new StringBuilder();
            // The loop reads until a terminated event or the end of the stream. Events carry no
            // success field, so the cast yields null and they pass the check. For messages without
            // an output body, Append receives null and adds nothing.
            for (JsonObject? message; (message = Read(fromAdapter)) is not null && (string?)message["event"] != "terminated";)
            {
                Assert.NotEqual(false, (bool?)message["success"]);
                output.Append((string?)message["body"]?["output"]);
            }
            // Disconnecting after terminated lets DebugAdapter return.
            Send(toAdapter, """{"seq":4,"type":"request","command":"disconnect"}""");

            // DebugAdapter returns the script's exit code of 3, and the wait fails after 30
            // seconds instead of hanging the test run.
            Assert.Equal(3, await session.WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.Contains("hi y", output.ToString());
        }
        finally
        {
            Environment.SetEnvironmentVariable(DebuggerLocator.EnvironmentVariable, before);
        }
    }

    [Fact]
    public void A_debugger_that_stops_gives_hits_with_stack_and_locals_the_exception_the_hit_limit_and_the_timeout()
    {
        using var folder = new TestFolder();
        var script = folder.Write("peer.cs", "var login = \"password=hunter2\";\nConsole.WriteLine(login.Length);\n");
        var engine = folder.Engine(new StringWriter());
        List<(DebugHit Hit, int Number)> called = [];
        DebugError? thrown = null;

        // One stop with the throw ending makes the peer stop once at the breakpoint, then report
        // an exception stop, then exit. It exits with code 0 because it has no stops left.
        var report = engine.Debug(script, [], [2], frozen: false, new DebugOptions(Debugger: Debugger(folder, script, 1, "throw")),
            new DebugCallbacks(Hit: (hit, number) => called.Add((hit, number)), Error: error => thrown = error));

        var only = Assert.Single(report.Hits);
        // The Hit callback receives each hit together with its number, starting at 1.
        Assert.Equal([(only, 1)], called);
        Assert.Equal((2, script), (only.Line, only.File));
        Assert.Equal(["Main", "[External Code]"], only.Stack.Select(f => f.Name));
        // The peer's second frame has no source, so its File is null.
        Assert.Null(only.Stack[1].File);
        // The peer reports the local's value as given, and the engine returns it with the part
        // after password= replaced by Redactor.Mask.
        Assert.Equal(new DebugLocal("login", "string", "password=" + Redactor.Mask), Assert.Single(only.Locals));
        Assert.Equal(new DebugBreakpoint(2, true, 2, null), Assert.Single(report.Breakpoints));
        Assert.Equal(("System.InvalidOperationException", "boom", script, 2), (thrown!.Type, thrown.Message, thrown.File, thrown.Line));
        Assert.Same(thrown, report.Error);
        // The output is the single line the peer sends after configurationDone, and the exit code
        // is its remaining stop count of 0.
        Assert.Equal(("hello\n", 0, false), (report.Output, report.ExitCode, report.HitLimitReached));

        // Past the limit the breakpoints are cleared, so the scripted debugger makes none of its last three stops.
        var limited = engine.Debug(script, [], [2], frozen: false, new DebugOptions(MaxHits: 2, Debugger: Debugger(folder, script, 5, "exit")));
        // With five scripted stops and MaxHits 2, the peer stops twice, and after the breakpoints
        // are cleared it exits with the stops it has left: 5 − 2 = 3.
        Assert.Equal((2, true, 3), (limited.Hits.Count, limited.HitLimitReached, limited.ExitCode));

        // With zero stops and the hang ending, the peer never sends exited, so the two-second
        // Timeout throws. Output already received stays available in PartialOutput.
        var timeout = Assert.Throws<RunThatTimeoutException>(() => engine.Debug(script, [], [2], frozen: false,
            new DebugOptions(Debugger: Debugger(folder, script, 0, "hang"), Timeout: TimeSpan.FromSeconds(2))));
        Assert.Equal("hello\n", timeout.PartialOutput);
    }

    [Fact]
    public void RUNTHAT_DEBUGGER_at_a_folder_without_netcoredbg_fails_with_the_locators_message()
    {
        using var folder = new TestFolder();
        var script = folder.Write("a.cs", "Console.WriteLine(1);\n");
        string? before = Environment.GetEnvironmentVariable(DebuggerLocator.EnvironmentVariable);
        // folder.Home is an existing folder that holds no netcoredbg.
        Environment.SetEnvironmentVariable(DebuggerLocator.EnvironmentVariable, folder.Home);
        try
        {
            var error = Assert.Throws<RunThatException>(() => folder.Engine(new StringWriter()).Debug(script, [], [1], false, new DebugOptions()));
            Assert.Equal($"RUNTHAT_DEBUGGER is set to {folder.Home}, but netcoredbg isn't there. Fix or unset it.", error.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable(DebuggerLocator.EnvironmentVariable, before);
        }
    }

    /// <summary>The stand-in's build beside this test build: stubs/netcoredbg/bin/&lt;configuration&gt;/net10.0.</summary>
    internal static string StandIn()
    {
        var build = new DirectoryInfo(AppContext.BaseDirectory);
        var repo = build;
        while (!File.Exists(Path.Combine(repo.FullName, "runthat.sln"))) repo = repo.Parent!;
        return Path.Combine(repo.FullName, "stubs", "netcoredbg", "bin", build.Parent!.Name, build.Name);
    }

    private static string Debugger(TestFolder folder, string script, int stops, string ending)
    {
        // The three placeholders in Peer are filled in: STOPS with the stop count, ENDING with
        // exit, throw or hang, and SCRIPT with the path the stack frames report. The file name
        // includes stops and ending, so each variant gets its own file.
        var path = folder.Write($"peer-{stops}-{ending}.sh", Peer.Replace("STOPS", stops.ToString()).Replace("ENDING", ending).Replace("SCRIPT", script));
        // On Unix the script has to be executable to start directly, so the owner gets read, write
        // and execute permission.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private static void Send(Stream stream, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        // Content-Length counts UTF-8 bytes, so it uses body.Length rather than the string's
        // character count.
        stream.Write(Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n"));
        stream.Write(body);
        stream.Flush();
    }

    private static JsonObject? Read(Stream stream)
    {
        var header = new StringBuilder();
        // Bytes are read one at a time until the blank line that ends the headers. Read returns
        // null at end of stream, which happens once the session has disposed adapterOut.
        for (int b; !header.ToString().EndsWith("\r\n\r\n");)
        {
            if ((b = stream.ReadByte()) < 0) return null;
            header.Append((char)b);
        }
        // Only one header is expected, and the text after its colon is the length. For
        // "Content-Length: 42\r\n\r\n" that text is " 42\r\n\r\n", and int.Parse skips the
        // surrounding whitespace to give 42.
        byte[] body = new byte[int.Parse(header.ToString().Split(':')[1])];
        // ReadExactly blocks until the whole body has arrived, and throws if the stream ends
        // first.
        stream.ReadExactly(body);
        return JsonNode.Parse(body)!.AsObject();
    }
}
