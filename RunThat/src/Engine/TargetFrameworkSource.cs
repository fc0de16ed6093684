namespace RunThat.Engine;

/// <summary>Where the pinned TargetFramework of a forked run came from - the script's own declaration or a project's lock.</summary>
public enum TargetFrameworkSource
{
    /// <summary>
    /// Precedence follows declaration order: script, then lock, then default.
    /// </summary>
    Script,
    Lock,

    /// <summary>Neither a script declaration nor a usable lock.</summary>
    Default,
}
