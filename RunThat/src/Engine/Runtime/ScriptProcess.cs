using RunThat.Engine.Compiling;

namespace RunThat.Engine.Runtime;

/// <summary>The run step: the built program started with the script's args and connections.</summary>
internal static class ScriptProcess
{
    /// <summary>Runs the built script; with <paramref name="output"/> its output is captured there under <paramref name="limits"/>, without it owns the console.</summary>
    public static int Run(BuiltScript built, IReadOnlyList<string> args, TextWriter? output, RunLimits? limits)
    {
        List<string> arguments = [built.AssemblyPath, .. args];
        if (output is null)
        {
            return DotNetCli.Interactive(arguments, environment: built.Environment);
        }

        var result = DotNetCli.Capture(arguments, timeout: limits?.Timeout, maxOutputChars: limits?.MaxOutputChars, environment: built.Environment);
        output.Write(result.Output);
        if (result.Truncated)
        {
            output.WriteLine("[output cut off]");
        }

        return result.ExitCode;
    }
}
