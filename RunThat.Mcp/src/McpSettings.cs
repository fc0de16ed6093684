using RunThat.Engine;

namespace RunThat.Mcp;

/// <summary>Decides how runThat's MCP server runs and what it will try to run.</summary>
public sealed record McpSettings
{
    /// <summary>The folders that hold the scripts this server will run or change: the first one is the project's.</summary>
    public required IReadOnlyList<string> Folders { get; init; }

    /// <summary>True to offer only the tools that don't change anything.</summary>
    public bool ReadOnly { get; init; }

    /// <summary>Cap on a single script run.</summary>
    public TimeSpan RunTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>Tool results over this length are cut: a long dump must not take over an agent's context.</summary>
    public int MaxOutputChars { get; init; } = 100_000;

    /// <summary>
    /// Where runThat keeps its own files; the log below lives under its root.
    /// </summary>
    public Workspace Workspace { get; init; } = Workspace.Default();

    /// <summary>
    /// Derived on each read, so a changed Workspace moves the log with it.
    /// </summary>
    public string LogPath => Path.Combine(Workspace.Root, "mcp.log");
}
