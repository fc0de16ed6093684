/*
 * Groups optional handlers for output, debug hits and errors; each one left out stays null.
 */
using RunThat.Engine.Debugging;

namespace RunThat.Engine;

public sealed record DebugCallbacks(
    Action<string, bool>? Output = null,                             // (text, isError)
    Action<DebugHit, int>? Hit = null,                               // hit + its number
    Action<DebugError>? Error = null);
