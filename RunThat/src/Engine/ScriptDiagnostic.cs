/*
 * One script diagnostic: a message paired with the line it refers to.
 */
namespace RunThat.Engine;

public sealed record ScriptDiagnostic(int Line, string Message);
