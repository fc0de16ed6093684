// A stand-in for netcoredbg, the .NET debugger runthat drives over the Debug Adapter Protocol, which can't be had
// here (no registry serves it and its download can't be reached). On stdio (--interpreter=vscode) it speaks just
// enough of the protocol to launch the program and report its output and exit code; it never stops at a breakpoint.
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

Stream input = Console.OpenStandardInput(), output = Console.OpenStandardOutput();
int seq = 0;
Process? program = null;

while (Read() is { } request)
{
    string command = (string?)request["command"] ?? "";
    JsonObject arguments = request["arguments"] as JsonObject ?? new();
    JsonObject body = new();
    string? refusal = null;
    switch (command)
    {
        case "initialize": body["supportsConfigurationDoneRequest"] = true; break;
        case "launch": refusal = Launch(arguments); break;
        case "setBreakpoints":
            body["breakpoints"] = new JsonArray((arguments["breakpoints"] as JsonArray ?? []).Select(b => (JsonNode)new JsonObject
            {
                ["verified"] = false,
                ["line"] = b?["line"]?.DeepClone(),
                ["message"] = "this stand-in for netcoredbg doesn't stop at breakpoints"
            }).ToArray());
            break;
        case "threads": body["threads"] = new JsonArray(new JsonObject { ["id"] = 1, ["name"] = "Main Thread" }); break;
        case "configurationDone": break;
        case "disconnect" or "terminate": Kill(); break;
        default: refusal = "this stand-in for netcoredbg doesn't handle " + command; break;
    }
    Send(new() { ["type"] = "response", ["request_seq"] = request["seq"]?.DeepClone(), ["command"] = command, ["success"] = refusal is null, ["message"] = refusal, ["body"] = body });
    if (command == "initialize") Event("initialized");
    if (command == "disconnect") break;
}
Kill();

// Starts the program with its args, cwd and env; its output goes out as output events, then exited and terminated.
string? Launch(JsonObject arguments)
{
    ProcessStartInfo info = new((string?)arguments["program"] ?? "") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var argument in arguments["args"] as JsonArray ?? []) info.ArgumentList.Add((string?)argument ?? "");
    if ((string?)arguments["cwd"] is { Length: > 0 } cwd) info.WorkingDirectory = cwd;
    foreach (var (name, value) in arguments["env"] as JsonObject ?? []) info.Environment[name] = (string?)value;
    program = new() { StartInfo = info };
    program.OutputDataReceived += (_, e) => { if (e.Data != null) Event("output", new() { ["category"] = "stdout", ["output"] = e.Data + "\n" }); };
    program.ErrorDataReceived += (_, e) => { if (e.Data != null) Event("output", new() { ["category"] = "stderr", ["output"] = e.Data + "\n" }); };
    try { program.Start(); }
    catch (System.ComponentModel.Win32Exception e) { return $"{info.FileName} couldn't be started ({e.Message})"; }
    program.BeginOutputReadLine();
    program.BeginErrorReadLine();
    new Thread(() =>
    {
        // The wait without a limit also waits for the last output lines.
        program.WaitForExit();
        Event("exited", new() { ["exitCode"] = program.ExitCode });
        Event("terminated");
    }) { IsBackground = true }.Start();
    return null;
}

void Kill()
{
    try { program?.Kill(entireProcessTree: true); }
    catch (InvalidOperationException) { }
}

void Event(string name, JsonObject? body = null) => Send(new() { ["type"] = "event", ["event"] = name, ["body"] = body ?? new JsonObject() });

void Send(JsonObject message)
{
    lock (output)
    {
        message["seq"] = ++seq;
        byte[] bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        output.Write(Encoding.ASCII.GetBytes($"Content-Length: {bytes.Length}\r\n\r\n"));
        output.Write(bytes);
        output.Flush();
    }
}

// One message: headers up to a blank line, then Content-Length bytes of JSON; null at the end of input.
JsonObject? Read()
{
    int length = -1;
    StringBuilder line = new();
    while (true)
    {
        int b = input.ReadByte();
        if (b < 0) return null;
        if (b != '\n') { if (b != '\r') line.Append((char)b); continue; }
        if (line.Length == 0 && length >= 0) break;
        if (line.ToString().StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.ToString()[15..].Trim());
        line.Clear();
    }
    byte[] body = new byte[length];
    for (int read = 0, chunk; read < length; read += chunk)
        if ((chunk = input.Read(body, read, length - read)) == 0) return null;
    return JsonNode.Parse(body)?.AsObject();
}
