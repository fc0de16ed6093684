using RunThat.Engine.Debugging;

namespace RunThat.Engine;

public sealed partial class ScriptEngine
{
    /// <summary>
    /// Runs the script under netcoredbg, stopping at each of <paramref name="breakpoints"/> (lines of the script) to
    /// record the call stack and the locals, then going on. The report's exit code is the script's own.
    /// </summary>
    public DebugReport Debug(string script, IReadOnlyList<string> args, IReadOnlyList<int> breakpoints, bool frozen, DebugOptions options, DebugCallbacks? callbacks = null)
    {
        var debugger = DebuggerLocator.Locate(options.Debugger, Workspace, Log);
        return DebugSession.Run(Build(script, frozen), debugger, args, breakpoints, options, callbacks);
    }

    /// <summary>
    /// Serves the Debug Adapter Protocol on <paramref name="input"/> and <paramref name="output"/>, relaying to
    /// netcoredbg; the client's launch starts the built script with <paramref name="args"/>. Returns the script's exit code.
    /// </summary>
    public int DebugAdapter(string script, IReadOnlyList<string> args, bool frozen, string? debuggerPath, Stream input, Stream output)
    {
        var debugger = DebuggerLocator.Locate(debuggerPath, Workspace, Log);
        return DebugSession.Relay(Build(script, frozen), debugger, args, input, output);
    }
}
