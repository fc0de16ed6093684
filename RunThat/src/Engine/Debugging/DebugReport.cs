using RunThat.Engine.Runtime;

namespace RunThat.Engine.Debugging;

/// <summary>
/// The engine's answer to a debug request: every breakpoint, how it bound, and the stops at them,
/// together with the program's console output and exit code.
/// </summary>
public sealed record DebugReport(
    /// <summary>The JSON contract this report is written under.</summary>
    int Version,
    /// <summary>The target's exit code.</summary>
    int ExitCode,
    /// <summary>The program's standard output, possibly truncated.</summary>
    string Output,
    /// <summary><c>true</c> when <see cref="Output"/> was cut off.</summary>
    bool OutputTruncated,
    /// <summary>Every breakpoint the request set, with where it actually landed.</summary>
    IReadOnlyList<DebugBreakpoint> Breakpoints,
    /// <summary>Every stop at one of the breakpoints.</summary>
    IReadOnlyList<DebugHit> Hits,
    /// <summary><c>true</c> when collection stopped at the hit limit.</summary>
    bool HitLimitReached,
    /// <summary>Why the request couldn't be completed, or <c>null</c> when it could.</summary>
    DebugError? Error);

/// <summary>One breakpoint as the runtime reports it.</summary>
public sealed record DebugBreakpoint(
    /// <summary>The source line the breakpoint was asked for on.</summary>
    int Line,
    /// <summary><c>true</c> when the runtime verified the breakpoint.</summary>
    bool Verified,
    /// <summary>The line the breakpoint actually landed on, or <c>null</c>.</summary>
    int? BoundLine,
    /// <summary>The runtime's message about the breakpoint, or <c>null</c>.</summary>
    string? Message);
