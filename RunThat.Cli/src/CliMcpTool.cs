namespace RunThat.Cli;

/// <summary>
/// Represents a CLI command as an MCP tool definition.
/// </summary>
/// <param name="Name">Tool name.</param>
/// <param name="Title">Human-readable title.</param>
/// <param name="ReadOnly">Whether the tool is read-only.</param>
/// <param name="Destructive">Whether the tool performs destructive operations.</param>
/// <param name="Description">Tool description.</param>
/// <param name="Parameters">Tool parameters.</param>
public sealed record CliMcpTool(
    string Name,
    string? Title,
    bool ReadOnly,
    bool Destructive,
    string? Description,
    CliMcpParameter[] Parameters
);
