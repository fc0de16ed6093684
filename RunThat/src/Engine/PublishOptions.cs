/*
 * Publish settings; by default self-contained and not single-file, with output and runtime unset.
 */
namespace RunThat.Engine;

public sealed record PublishOptions(
    string? Output = null,
    string? Runtime = null,
    bool SelfContained = true,
    bool SingleFile = false);
