namespace RunThat.Cli;

/// <summary>
/// Describes a parameter for a CLI command.
/// </summary>
/// <param name="Name">Parameter name.</param>
/// <param name="Type">Parameter type (string, int, bool, etc.).</param>
/// <param name="Required">Whether the parameter is required.</param>
/// <param name="Description">Parameter description.</param>
public sealed record CliMcpParameter(
    string Name,
    string Type,
    bool Required,
    string Description
);
