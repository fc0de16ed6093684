/*
 * Finds the dotnet executable once and runs it, either collecting stdout and stderr into one
 * size-capped text or attached to the console. The located path and install folder sit in a lazy
 * value that every launch shares. CreateStartInfo turns that location into process settings: it
 * adds CLI environment flags and, when a concrete install folder was found, points DOTNET_ROOT and
 * PATH at it. Capture and Interactive both start through Start, so a failed launch becomes a
 * RunThatException.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace RunThat.Engine;

/// <summary>Runs the .NET CLI, either capturing its output or streaming it to the console.</summary>
public static class DotNetCli
{
    /// <summary>
    /// Probing happens on first launch and the result is reused for the rest of the process, so
    /// later changes to PATH are not seen. Locate takes its environment and file check as delegates
    /// so it can run against fake inputs.
    /// </summary>
    internal static readonly Lazy<DotNetLocation> Location = new(
        () => Locate(
            System.Environment.GetEnvironmentVariable("PATH"),
            System.Environment.GetEnvironmentVariable,
            System.OperatingSystem.IsWindows(),
            System.IO.File.Exists));

    /// <summary>
    /// Finds dotnet: PATH first, then the standard install folders
    /// (GUI launchers often have a trimmed PATH that omits them).
    /// </summary>
    internal static DotNetLocation Locate(
        string? pathValue, Func<string, string?> getEnv, bool isWindows, Func<string, bool> exists)
    {
        var exe = isWindows ? "dotnet.exe" : "dotnet";
        var separator = isWindows ? ';' : ':';

        foreach (var folder in (pathValue ?? "").Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Quotes are stripped because Windows PATH entries may be quoted folders containing
            // spaces.
            var dir = folder.Trim('"');
            if (dir.Length > 0 && exists(Path.Join(dir, exe)))
            {
                // A match on PATH returns the bare name and no root, so the OS resolves it and
                // CreateStartInfo leaves DOTNET_ROOT and PATH untouched.
                return new DotNetLocation("dotnet", null);
            }
        }

        foreach (var root in InstallFolders(getEnv, isWindows))
        {
            var candidate = Path.Join(root, exe);
            if (exists(candidate))
            {
                return new DotNetLocation(candidate, root);
            }
        }

        // When nothing is found, the bare name is still returned, so a missing SDK shows up later
        // as the error in Start.
        return new DotNetLocation("dotnet", null);
    }

    /// <summary>
    /// Yields candidates in priority order and Locate takes the first one that exists. Variables
    /// that are unset or empty are skipped. On non-Windows the three system folders are yielded
    /// every time.
    /// </summary>
    internal static IEnumerable<string> InstallFolders(Func<string, string?> getEnv, bool isWindows)
    {
        // DOTNET_ROOT is the explicit override.
        if (getEnv("DOTNET_ROOT") is { Length: > 0 } root)
        {
            yield return root;
        }

        if (isWindows)
        {
            if (getEnv("ProgramFiles") is { Length: > 0 } programFiles)
            {
                yield return Path.Join(programFiles, "dotnet");
            }

            if (getEnv("LOCALAPPDATA") is { Length: > 0 } localAppData)
            {
                yield return Path.Join(localAppData, "Microsoft", "dotnet");
            }
        }
        else
        {
            if (getEnv("HOME") is { Length: > 0 } home)
            {
                yield return Path.Join(home, ".dotnet"); // user install
            }

            yield return "/usr/local/share/dotnet";
            yield return "/usr/share/dotnet";
            yield return "/usr/lib/dotnet";
        }
    }

    /// <summary>
    /// Runs the command and collects its stdout and stderr lines.
    /// </summary>
    /// <param name="arguments">Arguments passed to the dotnet command.</param>
    /// <param name="workingDirectory">Working directory for the process; the current directory when null.</param>
    /// <param name="timeout">Optional limit after which the process tree is killed.</param>
    /// <param name="maxOutputChars">Optional cap on the collected output; further lines are dropped.</param>
    /// <param name="environment">Extra environment variables for the process.</param>
    public static ProcessResult Capture(
        IEnumerable<string> arguments,
        string? workingDirectory = null,
        TimeSpan? timeout = null,
        int? maxOutputChars = null,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var startInfo = CreateStartInfo(arguments, workingDirectory, environment);
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;

        var output = new StringBuilder();
        var truncated = false;

        void Append(string? line)
        {
            // A null line marks the end of a redirected stream.
            if (line is null)
            {
                return;
            }

            // Stdout and stderr events can arrive on different threads, so the shared buffer is
            // locked and lines interleave in arrival order.
            lock (output)
            {
                // The check counts the newline that AppendLine adds. With max 10 and 4 chars
                // stored, "abcd" gives 4+4+1=9 and is kept; a later "x" gives 9+1+1=11 and is
                // dropped. A shorter line can still fit afterwards, because each line is tested
                // separately.
                if (maxOutputChars is { } max
                    && output.Length + line.Length + System.Environment.NewLine.Length > max)
                {
                    truncated = true;
                    return;
                }

                output.AppendLine(line);
            }
        }

        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => Append(e.Data);
        process.ErrorDataReceived += (_, e) => Append(e.Data);

        Start(process);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Without a timeout the method waits indefinitely.
        if (timeout is { } limit && !process.WaitForExit(limit))
        {
            try
            {
                // The process may exit between the timed wait and the kill, which throws
                // InvalidOperationException; that case is ignored.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }

            // The parameterless wait also lets the asynchronous readers finish, so the exception
            // carries all output received.
            process.WaitForExit();
            throw new RunThatTimeoutException(limit, output.ToString());
        }

        process.WaitForExit();
        return new ProcessResult(process.ExitCode, output.ToString(), truncated);
    }

    /// <summary>Runs the command with output streamed directly to the console.</summary>
    public static int Interactive(
        IEnumerable<string> arguments,
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        using var process = new Process { StartInfo = CreateStartInfo(arguments, workingDirectory, environment) };
        Start(process);
        process.WaitForExit();
        return process.ExitCode;
    }

    private static ProcessStartInfo CreateStartInfo(
        IEnumerable<string> arguments,
        string? workingDirectory,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var location = Location.Value;
        var startInfo = new ProcessStartInfo(location.FileName)
        {
            UseShellExecute = false,
            WorkingDirectory = workingDirectory ?? System.Environment.CurrentDirectory
        };

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        startInfo.Environment["DOTNET_CLI_TELEMETRY_OPTOUT"] = "1";
        startInfo.Environment["DOTNET_NOLOGO"] = "1";
        startInfo.Environment["DOTNET_SKIP_FIRST_TIME_EXPERIENCE"] = "1";

        // Point DOTNET_ROOT and PATH at the located install so child processes find the same dotnet.
        if (location.Root is { } root)
        {
            startInfo.Environment["DOTNET_ROOT"] = root;
            // Prepending the root makes it win over other PATH entries inherited from the current
            // environment.
            startInfo.Environment["PATH"] = root + Path.PathSeparator
                + (startInfo.Environment.TryGetValue("PATH", out var path) ? path : "");
        }

        // Caller variables are applied last, so they override the CLI flags, DOTNET_ROOT and PATH.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
        {
            startInfo.Environment[key] = value;
        }

        return startInfo;
    }

    private static void Start(Process process)
    {
        try
        {
            process.Start();
        }
        catch (Win32Exception)
        {
            // Process.Start throws Win32Exception when the executable cannot be launched.
            throw new RunThatException("The dotnet command wasn't found. Install the .NET SDK from https://dot.net and try again.");
        }
    }
}
