/*
 * Immutable records describing a command-line tool's commands, options, examples, directives,
 * variables, exit codes and JSON output shapes; optional fields default to null or false.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RunThat.Cli;

public sealed record CliOption(string Name, string Value, string Description, bool Repeatable = false);
public sealed record CliExample(string Command, string? Note = null, string? Bash = null);
/// <summary>
/// Record equality compares these array members by reference, so commands with equal but separate
/// arrays are unequal.
/// </summary>
public sealed record CliCommand(
    string Id,
    string Name,
    string Area,
    string[] Usage,
    string Help,
    string Description,
    CliOption[] Options,
    CliExample[] Examples,
    string? Json = null);
public sealed record CliDirective(string Syntax, string Description, string[] Examples);
public sealed record CliVariable(string Name, string Description);
public sealed record CliExitCode(string Code, string Meaning);
public sealed record CliJsonContract(string Command, string Shape, string Notes);
