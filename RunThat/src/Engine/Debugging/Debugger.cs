/*
 * Finds or installs the netcoredbg executable and talks to it over the Debug Adapter Protocol.
 * DebuggerLocator.Locate tries these sources in order: an explicit path, an environment variable,
 * runthat's own folder and the workspace tools folder. If none has the executable, it downloads a
 * pinned archive, checks its SHA-256 and unpacks it. DapClient starts the executable and writes
 * requests framed by DapStream, then blocks until the matching response arrives. A background
 * reader thread hands responses to waiting callers by sequence number and queues events for
 * NextEvent. When the reader stops, pending requests fail and the event queue completes, which
 * Ended reports.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using RunThat.Engine.Compiling;
using RunThat.Engine.Runtime;

namespace RunThat.Engine.Debugging;

/// <summary>
/// Request and NextEvent run on the caller's thread while ReadLoop runs on its own thread, and the
/// two sides share _pending and _events.
/// </summary>
internal sealed class DapClient : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Last sequence number used; Interlocked.Increment gives each request a unique seq, starting
    /// at 1.
    /// </summary>
    private int _seq;
    /// <summary>
    /// Filled by the reader thread; it is marked complete when the adapter's output ends, which
    /// drives Ended and NextEvent.
    /// </summary>
    private readonly System.Collections.Concurrent.BlockingCollection<System.Text.Json.Nodes.JsonObject> _events = new();
    /// <summary>
    /// Waiters keyed by request seq; the reader removes an entry when a response carrying that
    /// request_seq arrives.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, TaskCompletionSource<System.Text.Json.Nodes.JsonObject>> _pending = new();
    /// <summary>
    /// Collected stderr lines, used in error messages; access is locked because ErrorDataReceived
    /// fires on another thread.
    /// </summary>
    private readonly StringBuilder _stderr = new();

    public DapClient(string debugger, IReadOnlyDictionary<string, string> environment)
    {
        _process = new() { StartInfo = DebugAdapterStartInfo(debugger, environment) };
        // DebugAdapterStartInfo doesn't redirect stderr, so the constructor adds it here before
        // starting.
        _process.StartInfo.RedirectStandardError = true;
        try
        {
            _process.Start();
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            // Process.Start throws Win32Exception when the file can't be launched, which becomes a
            // readable RunThatException.
            throw new RunThatException($"netcoredbg at {debugger} couldn't be started ({e.Message}).");
        }
        _process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null) lock (_stderr) _stderr.AppendLine(e.Data);
        };
        // Stderr is drained asynchronously so a full stderr pipe can't stall the adapter while
        // stdout is being read.
        _process.BeginErrorReadLine();
        // The reader starts only after a successful Start, and as a background thread it doesn't
        // keep runthat alive.
        new Thread(ReadLoop) { IsBackground = true, Name = "netcoredbg reader" }.Start();
    }

    internal static ProcessStartInfo DebugAdapterStartInfo(string debugger, IReadOnlyDictionary<string, string> environment)
    {
        // --interpreter=vscode makes the adapter speak DAP over stdin and stdout, and the caller's
        // variables are applied after the two defaults, so they can override them.
        ProcessStartInfo info = new(debugger) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add("--interpreter=vscode");
        info.Environment["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1";
        info.Environment["DOTNET_NOLOGO"] = "1";
        foreach (var (name, value) in environment)
            info.Environment[name] = value;
        return info;
    }

    public string StandardError { get { lock (_stderr) return _stderr.ToString(); } }

    private void ReadLoop()
    {
        try
        {
            Stream output = _process.StandardOutput.BaseStream;
            // Read returns null at end of stream or on a cut-off body, which ends the loop
            // normally.
            while (DapStream.Read(output) is { } message)
            {
                // A response reaches a caller only if a waiter is still registered for its
                // request_seq; unmatched responses and messages that are neither responses nor
                // events are dropped.
                if ((string?)message["type"] == "response" &&
                    message["request_seq"]?.GetValue<int>() is { } requestSeq &&
                    _pending.TryRemove(requestSeq, out TaskCompletionSource<System.Text.Json.Nodes.JsonObject>? waiter))
                    waiter.TrySetResult(message);
                else if ((string?)message["type"] == "event")
                    _events.Add(message);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or System.Text.Json.JsonException or InvalidOperationException) { }
        finally
        {
            // Completing the queue makes NextEvent stop waiting once it's drained, and
            // still-pending waiters fail with the adapter's stderr attached instead of waiting out
            // their timeout.
            _events.CompleteAdding();
            foreach (var waiter in _pending.Values)
                waiter.TrySetException(new RunThatException("netcoredbg stopped unexpectedly." + Detail()));
        }
    }

    /// <summary>
    /// Adds the trimmed stderr text when there is any, otherwise nothing.
    /// </summary>
    private string Detail() { string error = StandardError.Trim(); return error.Length > 0 ? " It said: " + error : ""; }

    public System.Text.Json.Nodes.JsonObject Request(string command, System.Text.Json.Nodes.JsonObject? arguments = null, TimeSpan? timeout = null)
    {
        int seq = Interlocked.Increment(ref _seq);
        TaskCompletionSource<System.Text.Json.Nodes.JsonObject> waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the write so a fast response always finds it.
        _pending[seq] = waiter;
        System.Text.Json.Nodes.JsonObject message = new()
        {
            ["seq"] = seq,
            ["type"] = "request",
            ["command"] = command,
            ["arguments"] = arguments ?? new System.Text.Json.Nodes.JsonObject()
        };
        try { DapStream.Write(_process.StandardInput.BaseStream, message); }
        catch (IOException) { throw new RunThatException("netcoredbg stopped unexpectedly." + Detail()); }
        // The default wait is 30 seconds; if the reader faulted this waiter, Wait throws an
        // AggregateException wrapping that RunThatException.
        if (!waiter.Task.Wait(timeout ?? TimeSpan.FromSeconds(30)))
            throw new RunThatException("netcoredbg didn't answer the " + command + " request.");
        System.Text.Json.Nodes.JsonObject response = waiter.Task.Result;
        // A missing success field counts as a refusal, the same as false.
        if (response["success"]?.GetValue<bool>() != true)
            throw new RunThatException($"netcoredbg refused {command}: {(string?)response["message"] ?? "no reason given"}.");
        // A missing or non-object body becomes an empty object, so callers can index it without
        // null checks.
        return response["body"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
    }

    public System.Text.Json.Nodes.JsonObject? NextEvent(TimeSpan timeout)
    {
        // Returns null when no event arrives within the timeout, or once the queue is complete and
        // drained.
        try { return _events.TryTake(out System.Text.Json.Nodes.JsonObject? message, timeout) ? message : null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// True only after the reader has finished and every queued event has been taken.
    /// </summary>
    public bool Ended => _events.IsCompleted;

    public void Kill()
    {
        // Killing the whole tree also stops anything the adapter launched, and exceptions from
        // Kill are swallowed so cleanup doesn't throw.
        try { _process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    public void Dispose()
    {
        // Waiting first gives the adapter up to five seconds to exit by itself before it is
        // killed.
        if (!_process.WaitForExit(5000)) Kill();
        _process.Dispose();
    }
}

/// <summary>Reads and writes the Debug Adapter Protocol: each message is JSON behind a Content-Length header.</summary>
internal static class DapStream
{
    /// <summary>
    /// Headers are read until a blank line that follows a Content-Length header, then exactly that
    /// many body bytes are read; for example, "Content-Length: 17" and a blank line, then 17 bytes
    /// of JSON, yield that object. Blank lines before any Content-Length are skipped, other headers
    /// are ignored, and end of stream anywhere returns null.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject? Read(Stream input)
    {
        int length = -1;
        while (true)
        {
            string? header = ReadHeaderLine(input);
            if (header == null) return null;
            if (header.Length == 0)
            {
                if (length >= 0) break;      // the blank line after the headers ends the header block
                continue;
            }
            int colon = header.IndexOf(':');
            // The header name is matched case-insensitively, and a later Content-Length overwrites
            // an earlier one.
            if (colon > 0 && header[..colon].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                length = int.Parse(header[(colon + 1)..].Trim());
        }
        byte[] body = new byte[length];
        int read = 0;
        while (read < length)
        {
            // Stream.Read may return fewer bytes than asked, so the loop continues until the body
            // is full.
            int chunk = input.Read(body, read, length - read);
            if (chunk == 0) return null;
            read += chunk;
        }
        // A JSON null body returns null and ends ReadLoop; a non-object body makes AsObject throw
        // InvalidOperationException, which ReadLoop catches.
        return System.Text.Json.Nodes.JsonNode.Parse(body)?.AsObject();
    }

    /// <summary>
    /// Content-Length counts UTF-8 bytes, not characters, and the lock on the stream keeps a
    /// concurrent writer's header and body from interleaving.
    /// </summary>
    public static void Write(Stream output, System.Text.Json.Nodes.JsonNode message)
    {
        byte[] body = System.Text.Encoding.UTF8.GetBytes(message.ToJsonString());
        byte[] header = System.Text.Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
        lock (output)
        {
            output.Write(header);
            output.Write(body);
            output.Flush();
        }
    }

    /// <summary>
    /// Reads one byte at a time so no body bytes are consumed past the header line, and strips a
    /// trailing carriage return; it returns null only at end of stream with nothing read.
    /// </summary>
    private static string? ReadHeaderLine(Stream input)
    {
        List<byte> bytes = new();
        while (true)
        {
            int b = input.ReadByte();
            if (b < 0) return bytes.Count > 0 ? System.Text.Encoding.ASCII.GetString(bytes.ToArray()) : null;
            if (b == '\n') return System.Text.Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
            bytes.Add((byte)b);
        }
    }
}

/// <summary>Finds netcoredbg, or fetches the pinned release after checking its SHA-256.</summary>
public static class DebuggerLocator
{
    /// <summary>The netcoredbg release this version of runthat debugs through.</summary>
    public const string PinnedVersion = "3.2.0-1092";

    /// <summary>
    /// Checked by Find after the explicit path and before the folders next to runthat.
    /// </summary>
    public const string EnvironmentVariable = "RUNTHAT_DEBUGGER";

    /// <summary>
    /// Each asset's file name from Assets is appended to this base.
    /// </summary>
    private const string ReleaseUrl = "https://github.com/Samsung/netcoredbg/releases/download/" + PinnedVersion + "/";

    /// <summary>One pinned archive per platform we ship on, with the SHA-256 of that file in the release.</summary>
    private static readonly Dictionary<string, (string Asset, string Sha256)> Assets = new()
    {
        ["win-x64"] = ("netcoredbg-win64.zip", "3c410a45fa502415203a94fcb88654af65bf8e3dac158a5527a722e7a6b9274a"),
        ["linux-x64"] = ("netcoredbg-linux-amd64.tar.gz", "080eb3b2d2152465f599d3b33d1ee6e747794e11cc0a3773ec689f5e5f2c5afa"),
        ["linux-arm64"] = ("netcoredbg-linux-arm64.tar.gz", "065ff49badec8a695dbea2de6ab6a330c774a191e426a217ab8cc05250627ccb"),
        ["osx-arm64"] = ("netcoredbg-osx-arm64.zip", "f4fa33b3ff874910cc184b4bb3b9c56d0abdf5c6521cee0b144d7c6e4a6e59ea"),
    };

    private static string ExecutableName => OperatingSystem.IsWindows() ? "netcoredbg.exe" : "netcoredbg";

    /// <summary>Where the pinned release is installed: tools/netcoredbg at the workspace.</summary>
    public static string ToolsFolder(Workspace workspace) => Path.Combine(workspace.Root, "tools", "netcoredbg");

    /// <summary>Finds an existing netcoredbg: the --debugger flag, RUNTHAT_DEBUGGER, then a netcoredbg next to runthat or in tools/netcoredbg at the workspace.</summary>
    public static string? Find(string? explicitPath, Workspace workspace)
    {
        // An explicit path that doesn't resolve throws instead of falling back to the other
        // sources.
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            return InFolderOrFile(explicitPath) ?? throw new RunThatException(
                $"netcoredbg wasn't found at {explicitPath}. Pass the path of netcoredbg{(OperatingSystem.IsWindows() ? ".exe" : "")} or the folder that holds it.");
        }
        // An empty variable counts as unset, but a non-empty one that doesn't resolve throws.
        string? fromEnvironment = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (!string.IsNullOrEmpty(fromEnvironment))
            return InFolderOrFile(fromEnvironment) ?? throw new RunThatException(
                "RUNTHAT_DEBUGGER is set to " + fromEnvironment + ", but netcoredbg isn't there. Fix or unset it.");
        // Tried in order: a netcoredbg file or folder beside runthat, the executable directly in
        // runthat's folder, then the workspace tools folder; null if none has it.
        return InFolderOrFile(Path.Combine(AppContext.BaseDirectory, "netcoredbg"))
            ?? InFolderOrFile(AppContext.BaseDirectory, folderOnly: true)
            ?? InFolderOrFile(ToolsFolder(workspace));
    }

    /// <summary>Finds netcoredbg, or downloads the pinned release when there isn't one (tools/netcoredbg).</summary>
    public static string Locate(string? explicitPath, Workspace workspace, TextWriter log)
    {
        // Downloads only when Find returns null, so a bad explicit or environment path throws
        // without downloading.
        return Find(explicitPath, workspace) ?? Download(workspace, log);
    }

    /// <summary>netcoredbg's path when the path is the executable, or its folder holds one.</summary>
    private static string? InFolderOrFile(string path, bool folderOnly = false)
    {
        // Relative paths resolve against the current directory, and folderOnly stops a folder path
        // from being taken as the executable itself.
        string full = Path.GetFullPath(path);
        if (!folderOnly && File.Exists(full)) return full;
        string inFolder = Path.Combine(full, ExecutableName);
        return File.Exists(inFolder) ? inFolder : null;
    }

    private static string InstallHelp(Workspace workspace) =>
        $"Install netcoredbg {PinnedVersion} from https://github.com/Samsung/netcoredbg/releases into {ToolsFolder(workspace)}, " +
        $"or pass --debugger <path>, or set {EnvironmentVariable}.";

    /// <summary>The platform's key into the pinned assets, or null when there's no pinned build for it.</summary>
    internal static string? PlatformKey() =>
        OperatingSystem.IsWindows()
            ? RuntimeInformation.OSArchitecture is Architecture.X64 or Architecture.Arm64 ? "win-x64" : null
            : OperatingSystem.IsLinux()
                ? RuntimeInformation.OSArchitecture switch { Architecture.X64 => "linux-x64", Architecture.Arm64 => "linux-arm64", _ => null }
                : OperatingSystem.IsMacOS()
                    ? RuntimeInformation.OSArchitecture is Architecture.Arm64 ? "osx-arm64" : null
                    : null;

    /// <summary>Fetches the pinned release, checks it against its published SHA-256, and unpacks it under tools/netcoredbg.</summary>
    private static string Download(Workspace workspace, TextWriter log)
    {
        // Without a pinned build for this platform there is nothing to download, so this throws.
        string key = PlatformKey() ?? throw new RunThatException(
            $"netcoredbg isn't installed, and there's no netcoredbg {PinnedVersion} download for {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}). " +
            $"Build it from https://github.com/Samsung/netcoredbg and pass --debugger <path>, or set {EnvironmentVariable}.");
        // PlatformKey returns only keys present in Assets, so this lookup finds an entry.
        var (asset, sha256) = Assets[key];
        string folder = ToolsFolder(workspace);
        string parent = Path.GetDirectoryName(folder)!;
        log.WriteLine($"Downloading netcoredbg {PinnedVersion} (MIT license) from github.com/Samsung/netcoredbg into {folder}...");

        byte[] archive;
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromMinutes(2) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("runthat");
            // The download runs synchronously; HttpClient reports its two-minute timeout as
            // TaskCanceledException, which the filter below catches.
            archive = http.GetByteArrayAsync(ReleaseUrl + asset).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new RunThatException("netcoredbg isn't installed and couldn't be downloaded (" + e.Message + "). " + InstallHelp(workspace));
        }

        // Hashed as lowercase hex to match the form of the pinned values.
        string actual = Convert.ToHexString(SHA256.HashData(archive)).ToLowerInvariant();
        if (actual != sha256)
            throw new RunThatException($"The netcoredbg download {asset} doesn't match its pinned SHA-256 (expected {sha256}, got {actual}), so it wasn't installed. {InstallHelp(workspace)}");

        Directory.CreateDirectory(parent);
        // Unpacking into a uniquely named sibling keeps a partial extract from ever appearing at
        // tools/netcoredbg, and keeps the later move on the same volume.
        string temporary = Path.Combine(parent, ".netcoredbg-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(temporary);
            using (MemoryStream stream = new(archive))
            {
                // The archive format is chosen by extension: .zip for Windows and macOS,
                // gzip-compressed tar for Linux.
                if (asset.EndsWith(".zip", StringComparison.Ordinal))
                    System.IO.Compression.ZipFile.ExtractToDirectory(stream, temporary);
                else
                    using (System.IO.Compression.GZipStream gzip = new(stream, System.IO.Compression.CompressionMode.Decompress))
                        System.Formats.Tar.TarFile.ExtractToDirectory(gzip, temporary, overwriteFiles: true);
            }
            // Each archive is expected to hold a top-level netcoredbg folder with the executable
            // inside.
            string extracted = Path.Combine(temporary, "netcoredbg");
            if (!File.Exists(Path.Combine(extracted, ExecutableName)))
                throw new RunThatException($"The netcoredbg download {asset} doesn't contain netcoredbg/{ExecutableName}. {InstallHelp(workspace)}");
            // Makes the executable runnable: mode 0755.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(Path.Combine(extracted, ExecutableName),
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            try
            {
                // If another install already put netcoredbg there, Move throws IOException and
                // that existing copy is kept; any other IOException propagates.
                Directory.Move(extracted, folder);
            }
            catch (IOException) when (File.Exists(Path.Combine(folder, ExecutableName)))
            {
                // netcoredbg is already installed there, so that copy is used.
            }
        }
        finally
        {
            // Removes the temporary folder whether or not the move happened, and ignores delete
            // failures so they can't hide the outcome.
            try { Directory.Delete(temporary, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        log.WriteLine("Installed netcoredbg " + PinnedVersion + " (SHA-256 checked).");
        // This is the same path InFolderOrFile would later find in the tools folder.
        return Path.Combine(folder, ExecutableName);
    }
}
