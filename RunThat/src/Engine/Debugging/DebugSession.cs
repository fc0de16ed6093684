using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using RunThat.Engine.Compiling;

namespace RunThat.Engine.Debugging;

/// <summary>A built script under netcoredbg: a run that records its stops, or a relay for a client's own session.</summary>
internal static class DebugSession
{
    /// <summary>
    /// Launches the script, sets its breakpoints, and until it exits records each breakpoint stop and an unhandled
    /// exception, going on after each. The time limit counts from the debugger's start.
    /// </summary>
    public static DebugReport Run(BuiltScript built, string debugger, IReadOnlyList<string> args, IReadOnlyList<int> breakpoints, DebugOptions options, DebugCallbacks? callbacks)
    {
        var clock = Stopwatch.StartNew();
        string source = built.Prepared.Script.Path;
        using var client = new DapClient(debugger, built.Environment);
        client.Request("initialize", new() { ["clientID"] = "runthat", ["adapterID"] = "coreclr", ["linesStartAt1"] = true, ["columnsStartAt1"] = true, ["pathFormat"] = "path" });
        client.Request("launch", Launch(new() { ["name"] = "runthat", ["type"] = "coreclr", ["request"] = "launch" }, built, args, Environment.CurrentDirectory));

        // The answer lists the breakpoints in the order they were asked for; later breakpoint events find theirs by id.
        var reported = breakpoints.Select(line => new DebugBreakpoint(line, false, null, null)).ToList();
        Dictionary<int, int> byId = [];
        var answered = client.Request("setBreakpoints", Breakpoints(source, breakpoints))["breakpoints"] as JsonArray ?? [];
        for (int i = 0; i < reported.Count && i < answered.Count; i++)
        {
            if (answered[i] is not JsonObject breakpoint) continue;
            reported[i] = Bound(reported[i], breakpoint);
            if (breakpoint["id"]?.GetValue<int>() is { } id) byId[id] = i;
        }
        client.Request("configurationDone");

        StringBuilder output = new();
        bool truncated = false, limitReached = false;
        List<DebugHit> hits = [];
        DebugError? error = null;
        int? exitCode = null;
        while (true)
        {
            var wait = options.Timeout is { } limit ? limit - clock.Elapsed : Timeout.InfiniteTimeSpan;
            var message = wait == Timeout.InfiniteTimeSpan || wait > TimeSpan.Zero ? client.NextEvent(wait) : null;
            if (message is null)
            {
                if (client.Ended)
                    throw new RunThatException($"netcoredbg stopped before {Path.GetFileName(source)} finished. {client.StandardError.Trim()}".Trim());
                client.Kill();
                throw new RunThatTimeoutException(options.Timeout!.Value, output.ToString());
            }

            var body = message["body"] as JsonObject ?? new();
            switch ((string?)message["event"])
            {
                case "output" when (string?)body["category"] is "stdout" or "stderr":
                    string text = (string?)body["output"] ?? "";
                    callbacks?.Output?.Invoke(text, (string?)body["category"] == "stderr");
                    // Output past the cap is dropped, and the part of a chunk that still fits is kept.
                    if (options.MaxOutputChars is { } max && output.Length + text.Length > max)
                    {
                        output.Append(text.AsSpan(0, Math.Max(0, max - output.Length)));
                        truncated = true;
                    }
                    else output.Append(text);
                    break;
                case "breakpoint" when (string?)body["reason"] != "removed" && body["breakpoint"] is JsonObject breakpoint
                        && breakpoint["id"]?.GetValue<int>() is { } id && byId.TryGetValue(id, out int index):
                    reported[index] = Bound(reported[index], breakpoint);
                    break;
                case "stopped":
                    int thread = body["threadId"]?.GetValue<int>() ?? 0;
                    string? reason = (string?)body["reason"];
                    if (reason == "exception" && error is null)
                    {
                        error = Error(client, thread, body);
                        callbacks?.Error?.Invoke(error);
                    }
                    else if (reason == "breakpoint" && !limitReached)
                    {
                        var (stack, locals) = Pause(client, thread);
                        var hit = new DebugHit(stack.FirstOrDefault()?.Line ?? 0, stack.FirstOrDefault()?.File ?? source, stack, locals);
                        hits.Add(hit);
                        callbacks?.Hit?.Invoke(hit, hits.Count);
                        if (hits.Count >= options.MaxHits)
                        {
                            // The script runs on without breakpoints once the limit is reached.
                            client.Request("setBreakpoints", Breakpoints(source, []));
                            limitReached = true;
                        }
                    }
                    client.Request("continue", new() { ["threadId"] = thread });
                    break;
                case "exited":
                    exitCode = body["exitCode"]?.GetValue<int>();
                    break;
                case "terminated":
                    try { client.Request("disconnect", new(), TimeSpan.FromSeconds(5)); }
                    catch (RunThatException) { }
                    // A session that ends without the script's exit code counts as failed.
                    return new DebugReport(DebugJson.Version, exitCode ?? 1, output.ToString(), truncated, reported, hits, limitReached, error);
            }
        }
    }

    /// <summary>
    /// Relays a client's Debug Adapter Protocol session on the streams to netcoredbg, and its answers and events back;
    /// the client's launch starts the built script with <paramref name="args"/>. Ends at the client's disconnect or the
    /// end of its input, and returns the script's exit code.
    /// </summary>
    public static int Relay(BuiltScript built, string debugger, IReadOnlyList<string> args, Stream input, Stream output)
    {
        using var client = new DapClient(debugger, built.Environment);
        int seq = 0;
        int? exitCode = null;
        void Send(JsonObject message)
        {
            // The same lock DapStream.Write holds, so messages leave in the order of their seq.
            lock (output)
            {
                message["seq"] = ++seq;
                DapStream.Write(output, message);
            }
        }

        // netcoredbg's events go back on their own thread as they come, while a request waits for its answer.
        var events = new Thread(() =>
        {
            while (client.NextEvent(Timeout.InfiniteTimeSpan) is { } message)
            {
                if ((string?)message["event"] == "exited") exitCode = message["body"]?["exitCode"]?.GetValue<int>();
                Send(message);
            }
        }) { IsBackground = true, Name = "netcoredbg events" };
        events.Start();

        while (DapStream.Read(input) is { } request)
        {
            if ((string?)request["type"] != "request") continue;
            string command = (string?)request["command"] ?? "";
            var arguments = (request["arguments"] as JsonObject)?.DeepClone().AsObject() ?? new();
            if (command == "launch") Launch(arguments, built, args, (string?)arguments["cwd"] ?? Environment.CurrentDirectory);
            JsonObject response = new() { ["type"] = "response", ["request_seq"] = request["seq"]?.DeepClone(), ["command"] = command };
            try
            {
                response["body"] = client.Request(command, arguments).DeepClone();
                response["success"] = true;
            }
            catch (RunThatException e)
            {
                response["success"] = false;
                response["message"] = e.Message;
            }
            Send(response);
            if (command == "disconnect") break;
        }

        // netcoredbg ends after the disconnect, and the event thread with it once the last events are sent.
        events.Join(TimeSpan.FromSeconds(5));
        return exitCode ?? 1;
    }

    /// <summary>The launch arguments with the program set to the built script run by dotnet with its args, from <paramref name="cwd"/>.</summary>
    private static JsonObject Launch(JsonObject arguments, BuiltScript built, IReadOnlyList<string> args, string cwd)
    {
        arguments["program"] = DotNetCli.Location.Value.FileName;
        arguments["args"] = new JsonArray([built.AssemblyPath, .. args]);
        arguments["cwd"] = cwd;
        return arguments;
    }

    private static JsonObject Breakpoints(string source, IReadOnlyList<int> lines) => new()
    {
        ["source"] = new JsonObject { ["path"] = source },
        ["breakpoints"] = new JsonArray([.. lines.Select(line => new JsonObject { ["line"] = line })])
    };

    /// <summary>A breakpoint as netcoredbg bound it; an unverified one has no bound line.</summary>
    private static DebugBreakpoint Bound(DebugBreakpoint asked, JsonObject answer)
    {
        bool verified = answer["verified"]?.GetValue<bool>() == true;
        return asked with { Verified = verified, BoundLine = verified ? answer["line"]?.GetValue<int>() : null, Message = (string?)answer["message"] ?? asked.Message };
    }

    /// <summary>The stopped thread's call stack, and the locals of its top frame.</summary>
    private static (List<DebugFrame> Stack, List<DebugLocal> Locals) Pause(DapClient client, int thread)
    {
        var frames = (client.Request("stackTrace", new() { ["threadId"] = thread, ["startFrame"] = 0, ["levels"] = DebugJson.MaxFrames })["stackFrames"] as JsonArray ?? [])
            .OfType<JsonObject>().Take(DebugJson.MaxFrames).ToList();
        var stack = frames.Select(f => (string?)f["source"]?["path"] is { } file
            ? new DebugFrame((string?)f["name"] ?? "?", file, f["line"]?.GetValue<int>())
            : new DebugFrame((string?)f["name"] ?? "?", null, null)).ToList();
        List<DebugLocal> locals = [];
        if (frames.FirstOrDefault()?["id"]?.GetValue<int>() is { } frame)
        {
            foreach (var scope in (client.Request("scopes", new() { ["frameId"] = frame })["scopes"] as JsonArray ?? []).OfType<JsonObject>())
            {
                if (locals.Count >= DebugJson.MaxLocals || scope["variablesReference"]?.GetValue<int>() is not (> 0 and var reference)) continue;
                foreach (var variable in (client.Request("variables", new() { ["variablesReference"] = reference })["variables"] as JsonArray ?? []).OfType<JsonObject>())
                    locals.Add(new DebugLocal((string?)variable["name"] ?? "?", (string?)variable["type"] ?? "", Value((string?)variable["value"])));
            }
        }
        return (stack, locals.Take(DebugJson.MaxLocals).ToList());
    }

    /// <summary>The unhandled exception the thread stopped on, where it threw, and the stack and locals there.</summary>
    private static DebugError Error(DapClient client, int thread, JsonObject stopped)
    {
        var info = client.Request("exceptionInfo", new() { ["threadId"] = thread });
        var (stack, locals) = Pause(client, thread);
        var at = stack.FirstOrDefault(f => f.File is not null);
        return new DebugError(
            (string?)info["details"]?["typeName"] ?? (string?)info["exceptionId"] ?? "Exception",
            Value((string?)info["details"]?["message"] ?? (string?)info["description"] ?? (string?)stopped["text"]),
            at?.File, at?.Line, stack, locals);
    }

    /// <summary>A value redacted, then cut to <see cref="DebugJson.MaxValueLength"/>.</summary>
    private static string Value(string? value)
    {
        string redacted = Redactor.Redact(value) ?? "";
        return redacted.Length > DebugJson.MaxValueLength ? redacted[..DebugJson.MaxValueLength] : redacted;
    }
}
