namespace RunThat.Engine;

/// <summary>
/// An error with a message meant for the person running the script, not for
/// a crash report.
/// </summary>
public class RunThatException(string message) : Exception(message);

/// <summary>The script ran past the allowed time and was stopped.</summary>
public sealed class RunThatTimeoutException(TimeSpan limit, string partialOutput) : RunThatException(
	$"The script didn't finish within {FormatLimit(limit)} and was stopped.")
{
	public TimeSpan Limit { get; } = limit;

	/// <summary>Whatever the script wrote before it was stopped, for printing ahead of this message.</summary>
	public string PartialOutput { get; } = partialOutput;

	/// <summary>
	/// Under two minutes reads in whole seconds, e.g. 90 s gives "90 seconds"; from 120 s on it
	/// reads in minutes, e.g. 150 s gives "2.5 minutes".
	/// </summary>
	private static string FormatLimit(TimeSpan limit) =>
		limit.TotalSeconds < 120 ? $"{limit.TotalSeconds:0} seconds" : $"{limit.TotalMinutes:0.#} minutes";
}
