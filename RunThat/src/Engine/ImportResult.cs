/*
 * Import outcome: script path, packages, warnings, a Locked flag and an optional LockError.
 */
namespace RunThat.Engine;

public sealed record ImportResult(
    string ScriptPath,
    IReadOnlyList<PackageRef> Packages,
    IReadOnlyList<string> Warnings,
    bool Locked,
    string? LockError);
