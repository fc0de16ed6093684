/*
 * Optional run limits; a null Timeout or MaxOutputChars leaves that limit unset.
 */
namespace RunThat.Engine;

public sealed record RunLimits(
    TimeSpan? Timeout = null,
    int? MaxOutputChars = null);
