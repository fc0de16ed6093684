namespace RunThat.Engine;

using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

/// <summary>Parsed metadata from a LinqPad <c>.linq</c> query file.</summary>
public sealed record LinqPadQuery(
	string? Kind,
	IReadOnlyList<LinqPadPackage> Packages,
	IReadOnlyList<string> Namespaces,
	IReadOnlyList<string> AssemblyReferences,
	LinqPadConnection? Connection,
	string Code
);

/// <summary>The C# source produced from a LinqPad query, together with any conversion warnings.</summary>
public sealed record ConvertedScript(string Text, IReadOnlyList<string> Warnings);

/// <summary>Reads a <c>.linq</c> query file and turns its query into a runthat script.</summary>
internal static partial class LinqPadBridge
{
	/// <summary>
	/// The file's XML header (the <c>&lt;Query Kind="..."&gt;</c> element with its NuGetReference,
	/// Namespace, Reference and Connection elements) and the code after it. A NuGetReference
	/// without a Version gets an empty one.
	/// </summary>
	public static LinqPadQuery Read(string path)
	{
		string file = Path.GetFileName(path);
		string text = File.ReadAllText(path).TrimStart();
		int close = text.IndexOf('>');
		int end = !text.StartsWith("<Query", StringComparison.Ordinal) || close < 0 ? -1
			: text[close - 1] == '/' ? close + 1
			: text.IndexOf("</Query>", StringComparison.Ordinal) is int at and >= 0 ? at + "</Query>".Length : -1;
		if (end < 0)
		{
			throw new RunThatException($"{file} isn't a .linq query: it doesn't start with a <Query Kind=\"...\"> header.");
		}

		XElement header;
		try { header = XElement.Parse(text[..end]); }
		catch (XmlException error) { throw new RunThatException($"{file}'s <Query> header isn't valid XML: {error.Message}"); }

		string? Child(XElement parent, string name) => parent.Element(name)?.Value.Trim() is { Length: > 0 } value ? value : null;
		var connection = header.Element("Connection") is XElement c
			? new LinqPadConnection(Child(c, "DisplayName") ?? Child(c, "Database") ?? Child(c, "Server") ?? "",
				Child(c, "Driver") ?? Child(c, "Provider") ?? "", Child(c, "Server") ?? "", Child(c, "Database") ?? "")
			: null;

		return new LinqPadQuery(
			(string?)header.Attribute("Kind"),
			header.Elements("NuGetReference").Select(e => new LinqPadPackage(e.Value.Trim(), ((string?)e.Attribute("Version"))?.Trim() ?? "",
				string.Equals((string?)e.Attribute("Prerelease"), "true", StringComparison.OrdinalIgnoreCase))).ToList(),
			header.Elements("Namespace").Select(e => e.Value.Trim()).Where(n => n.Length > 0).ToList(),
			header.Elements().Where(e => e.Name.LocalName is "Reference" or "GACReference").Select(e => e.Value.Trim()).ToList(),
			connection,
			text[end..].TrimStart('\r', '\n').TrimEnd());
	}

	/// <summary>
	/// The script: a <c>#:package</c> line for each package as its version stands, a <c>using</c> line
	/// for each namespace, then the code by kind. Statements stay as they are; an Expression (also a
	/// header without a Kind, the kind a new query starts as) is <c>.Dump()</c>ed; a Program's members
	/// go into a class whose <c>Main</c> the script calls. Any other kind can't run and is refused.
	/// </summary>
	public static ConvertedScript Convert(LinqPadQuery query)
	{
		string nl = Environment.NewLine;
		string code = query.Kind switch
		{
			"Statements" => query.Code,
			null or "Expression" => "(" + query.Code + nl + ").Dump();",
			"Program" => Program(query.Code),
			_ => throw new RunThatException($"This is a {query.Kind} query, which runthat can't run: it imports C# Expression, Statements and Program queries."),
		};

		var warnings = new List<string>();
		foreach (string reference in query.AssemblyReferences)
		{
			warnings.Add($"The query references the assembly {reference.Split('\\', '/')[^1]}, which a script can't carry; if the code needs it, add the package that holds it with #:package.");
		}

		if (query.Connection is LinqPadConnection db)
		{
			string name = Regex.Replace(db.Database.Length > 0 ? db.Database : db.Name, "[^A-Za-z0-9_.-]", "");
			name = ConnectionStore.IsValidName(name) ? name : "Database";
			string driver = db.Provider.ToLowerInvariant();
			string? kind = driver.Length == 0 || driver.Contains("sqlclient") || driver.Contains("sqlserver") ? "sqlserver"
				: driver.Contains("npgsql") ? "postgresql"
				: DatabaseProviders.All.FirstOrDefault(p => driver.Contains(p.Id))?.Id;
			warnings.Add($"The query ran against the database {(db.Database.Length > 0 ? db.Database : db.Name)}{(db.Server.Length > 0 ? " on " + db.Server : "")}, " +
				$"and its connection isn't carried over: add `#:connection {name}{(kind is null ? "" : " " + kind)}` to the script, save the connection with " +
				$"`runthat connection add {name} --provider {kind ?? "<kind>"}`, and reach it through Db.{TypedConnections.IdentifierFor(name)} where the query used its tables.");
		}

		var text = new StringBuilder();
		foreach (var package in query.Packages)
		{
			text.Append($"#:package {package.Id}@{package.Version}").Append(nl);
		}

		foreach (string ns in query.Namespaces)
		{
			text.Append($"using {ns};").Append(nl);
		}

		if (text.Length > 0)
		{
			text.Append(nl);
		}

		text.Append(code).Append(nl);
		return new ConvertedScript(text.ToString(), warnings);
	}

	/// <summary>
	/// A Program query's members inside a class, after the call to its <c>Main</c>: awaited when it
	/// returns a task, returned when it returns a value, given the script's args when it takes them.
	/// A Main with no access modifier is made internal so the script can call it.
	/// </summary>
	private static string Program(string code)
	{
		var main = MainPattern().Match(code);
		if (!main.Success)
		{
			throw new RunThatException("The Program query has no Main method to call.");
		}

		string modifiers = main.Groups["modifiers"].Value;
		string type = main.Groups["type"].Value;
		string call = (Regex.IsMatch(modifiers, @"\bstatic\b") ? "UserQuery.Main(" : "new UserQuery().Main(")
			+ (main.Groups["parameters"].Value.Trim().Length > 0 ? "args)" : ")");
		call = type switch
		{
			"void" => call,
			"Task" or "ValueTask" => "await " + call,
			_ when type.StartsWith("Task<", StringComparison.Ordinal) || type.StartsWith("ValueTask<", StringComparison.Ordinal) => "return await " + call,
			_ => "return " + call,
		};

		if (!Regex.IsMatch(modifiers, @"\b(public|internal)\b"))
		{
			string access = Regex.Replace(modifiers, @"\b(private|protected)\s+", "");
			code = code[..main.Groups["modifiers"].Index] + "internal " + access + code[(main.Groups["modifiers"].Index + modifiers.Length)..];
		}

		string nl = Environment.NewLine;
		return call + ";" + nl + nl + "class UserQuery" + nl + "{" + nl + code + nl + "}";
	}

	[GeneratedRegex(@"^[ \t]*(?<modifiers>(?:(?:public|private|protected|internal|static|async|unsafe)\s+)*)(?<type>[\w.]+(?:<[^>()]*>)?)\s+Main\s*\((?<parameters>[^)]*)\)", RegexOptions.Multiline)]
	private static partial Regex MainPattern();
}
