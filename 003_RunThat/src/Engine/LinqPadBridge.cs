namespace RunThat.Engine;

using System.Collections.Generic;

/// <summary>Parsed metadata from a LinqPad <c>.linq</c> or <c>.linq.json</c> query file.</summary>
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
