using System.Text.RegularExpressions;

namespace RunThat.Engine;

/// <summary>
/// Scrubs well-known credential shapes out of text before it leaves the
/// build — mostly connection strings that echo a resolved secret into
/// compiler diagnostics, or an exception message bubbling up from NuGet
/// authentication or the publish host. Heuristic and best-effort.
/// </summary>
public static partial class Redactor
{
	public const string Mask = "[redacted]";

	public static string? Redact(string? text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return text;
		}

		// key=value pairs, keys and separators as written; connection strings,
		// credential URLs and query strings alike. The names are the ones that
		// only ever carry secrets.
		text = KeyValueSecret().Replace(text, m => m.Groups["key"].Value + m.Groups["sep"].Value + Mask);

		// Freestanding Authorization headers.
		text = BearerToken().Replace(text, "Bearer " + Mask);

		// Values recognisable without their key: GitHub, Slack, AWS access key
		// ids, JSON web tokens.
		text = KnownTokenFormat().Replace(text, Mask);

		return text;
	}

	/// <summary>
	/// The quote after the key and inside the separator let JSON such as "password": "x" match,
	/// keeping both quotes and masking only x.
	/// </summary>
	[GeneratedRegex(
		@"(?<key>\b(?:password|pwd|passwd|secret|client[_-]?secret|api[_-]?key|apikey|access[_-]?key|account[_-]?key|token|access[_-]?token|refresh[_-]?token|sharedaccesskey|sharedaccesssignature)\b""?)(?<sep>\s*[=:]\s*""?)(?<value>[^;""'\s,}]+)",
		RegexOptions.IgnoreCase)]
	private static partial Regex KeyValueSecret();

	/// <summary>
	/// A bearer token needs at least 16 token characters, so prose like "Bearer auth" stays
	/// untouched.
	/// </summary>
	[GeneratedRegex(@"\bBearer\s+[A-Za-z0-9\-._~+/]{16,}=*", RegexOptions.IgnoreCase)]
	private static partial Regex BearerToken();

	[GeneratedRegex(@"\b(?:gh[pousr]_[A-Za-z0-9]{30,}|github_pat_[A-Za-z0-9_]{30,}|xox[abprs]-[A-Za-z0-9-]{10,}|AKIA[0-9A-Z]{16}|eyJ[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]{10,})")]
	private static partial Regex KnownTokenFormat();
}
