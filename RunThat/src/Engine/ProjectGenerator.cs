using System.Text.Json;
using System.Xml.Linq;

namespace RunThat.Engine;

/// <summary>
/// Turns a parsed script into a ready-to-build scratch project: the generated
/// .csproj, the Dump support file, and the extracted user code. The caller
/// supplies the directory.
/// </summary>
public static class ProjectGenerator
{
	public const string DefaultTargetFramework = "net10.0";
	public const string AssemblyName = "script";

	public const string ScriptFileName = "Script.g.cs";
	public const string DumpFileName = "Dump.g.cs";
	public const string ConnectionsFileName = "Connections.g.cs";
	public const string DbSupportFileName = "DbConnectionSource.g.cs";
	public const string DbFileName = "Db.g.cs";
	public const string DbContextSupportFileName = "DbContextSource.g.cs";

	// Support files compiled from embedded sources with the script.
	private static readonly Lazy<string> DumpSource = new(() => Resource("Dump.cs"));
	private static readonly Lazy<string> ConnectionsSource = new(() => Resource("Connections.cs"));
	private static readonly Lazy<string> DbSupportSource = new(() => Resource("DbConnectionSource.cs"));
	private static readonly Lazy<string> DbContextSupportSource = new(() => Resource("DbContextSource.cs"));

	/// <summary>
	/// The NuGet lock file that goes with a script: <c>foo.cs</c> ->
	/// <c>foo.lock.json</c>, alongside the script.
	/// </summary>
	public static string LockFilePathFor(string scriptPath) =>
		Path.ChangeExtension(Path.GetFullPath(scriptPath), ".lock.json");

	/// <summary>
	/// The target framework to build with: the script's own <c>#:property</c>
	/// wins; then the TFM the committed lock file was generated for, so a build
	/// machine keeps building the lock file it was handed on a machine with a
	/// different SDK installed; only then the default. The source is returned
	/// with the TFM so the build can say why it chose it.
	/// </summary>
	public static (string Tfm, TargetFrameworkSource Source) TargetFrameworkFor(ParsedScript script, string? lockJson)
	{
		if (script.Properties.TryGetValue("TargetFramework", out var tfm))
		{
			return (tfm, TargetFrameworkSource.Script);
		}

		// A lock file that names no single framework is skipped here, not treated as an error.
		if (lockJson is not null && LockedTargetFramework(lockJson) is { } locked)
		{
			return (locked, TargetFrameworkSource.Lock);
		}

		return (DefaultTargetFramework, TargetFrameworkSource.Default);
	}

	/// <summary>
	/// The single TFM a lock file covers — the part of each dependency key
	/// before any <c>/</c> — or null when there is no unambiguous one
	/// (invalid JSON, no dependencies, more than one framework).
	/// </summary>
	public static string? LockedTargetFramework(string lockJson)
	{
		try
		{
			using var doc = JsonDocument.Parse(lockJson);
			if (doc.RootElement.ValueKind != JsonValueKind.Object
				|| !doc.RootElement.TryGetProperty("dependencies", out var dependencies)
				|| dependencies.ValueKind != JsonValueKind.Object)
			{
				return null;
			}

			// Keys look like "net8.0" or "net8.0/win-x64"; both reduce to "net8.0", and the
			// comparison ignores case, so "NET8.0" and "net8.0" count as one framework.
			var frameworks = dependencies.EnumerateObject()
				.Select(p => p.Name.Split('/')[0])
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();

			// Exactly one distinct framework is trusted; zero or several give null so the caller
			// falls back to the default rather than guessing.
			return frameworks.Count == 1 ? frameworks[0] : null;
		}
		catch (JsonException)
		{
			return null;
		}
	}

	public static GeneratedProject Generate(ParsedScript script, string projectDirectory, string? lockFile = null, SchemaSnapshot? snapshot = null)
	{
		if (script.HasErrors)
		{
			throw new InvalidOperationException("Can't generate a project for a script with errors.");
		}

		Directory.CreateDirectory(projectDirectory);

		// Without an explicit lock path the lock file sits beside the script, so the project
		// always points NuGet back at the script's own folder.
		lockFile ??= LockFilePathFor(script.Path);
		var lockJson = File.Exists(lockFile) ? File.ReadAllText(lockFile) : null;
		var (targetFramework, tfmSource) = TargetFrameworkFor(script, lockJson);

		var projectPath = Path.Combine(projectDirectory, AssemblyName + ".csproj");
		var models = TypedConnections.Models(script, snapshot);
		// Each file is rewritten only when its text differs, so unchanged inputs keep their
		// timestamps and an incremental build has nothing new to compile.
		WriteIfChanged(projectPath,
			BuildProjectXml(script, targetFramework, lockFile, models.Select(m => m.FileName).ToList()));
		WriteIfChanged(Path.Combine(projectDirectory, ScriptFileName),
			$"#line 1 \"{script.Path}\"\n{script.Code}");
		WriteIfChanged(Path.Combine(projectDirectory, DumpFileName), DumpSource.Value);
		WriteIfChanged(Path.Combine(projectDirectory, ConnectionsFileName), ConnectionsSource.Value);
		WriteIfChanged(Path.Combine(projectDirectory, DbSupportFileName), DbSupportSource.Value);
		WriteIfChanged(Path.Combine(projectDirectory, DbFileName), TypedConnections.Generate(script, snapshot));
		// The DbContext support file is written only when there are models, matching the project,
		// which compiles it only in that case.
		if (models.Count > 0)
		{
			WriteIfChanged(Path.Combine(projectDirectory, DbContextSupportFileName), DbContextSupportSource.Value);
		}

		foreach (var (fileName, content) in models)
		{
			WriteIfChanged(Path.Combine(projectDirectory, fileName), content);
		}

		return new GeneratedProject(
			ProjectDirectory: projectDirectory,
			ProjectPath: projectPath,
			AssemblyPath: Path.Combine(projectDirectory, "bin", AssemblyName + ".dll"),
			LockFilePath: lockFile,
			TargetFramework: targetFramework,
			TargetFrameworkSource: tfmSource);
	}

	internal static string BuildProjectXml(ParsedScript script, string targetFramework, string lockFile, IReadOnlyList<string>? modelFiles = null)
	{
		var propertyGroup = new XElement("PropertyGroup",
			new XElement("OutputType", "Exe"),
			new XElement("TargetFramework", targetFramework),
			new XElement("ImplicitUsings", "enable"),
			new XElement("Nullable", "enable"),
			new XElement("AssemblyName", AssemblyName),
			new XElement("OutputPath", "bin" + Path.DirectorySeparatorChar),
			new XElement("AppendTargetFrameworkToOutputPath", "false"),
			new XElement("EnableDefaultCompileItems", "false"),
			new XElement("RestorePackagesWithLockFile", "true"),
			new XElement("NuGetLockFilePath", lockFile),
			new XElement("NoWarn", "$(NoWarn);CS1591"),
			new XElement("DefineConstants", "$(DefineConstants);RUNTHAT_SCRIPT"));

		foreach (var (name, value) in script.Properties)
		{
			// TargetFramework was already chosen with the lock file and default in mind; letting
			// the script's copy through again would add a duplicate element.
			if (!string.Equals(name, "TargetFramework", StringComparison.OrdinalIgnoreCase))
			{
				// Script properties come after the fixed ones, so a script can override any of
				// them except TargetFramework.
				propertyGroup.Add(new XElement(name, value));
			}
		}

		var itemGroup = new XElement("ItemGroup",
			new XElement("Compile", new XAttribute("Include", ScriptFileName)),
			new XElement("Compile", new XAttribute("Include", DumpFileName)),
			new XElement("Compile", new XAttribute("Include", ConnectionsFileName)),
			new XElement("Compile", new XAttribute("Include", DbSupportFileName)),
			new XElement("Compile", new XAttribute("Include", DbFileName)),
			new XElement("Using", new XAttribute("Include", "RunThat.ScriptSupport")));
		if (modelFiles is not null && modelFiles.Count > 0)
		{
			itemGroup.Add(new XElement("Compile", new XAttribute("Include", DbContextSupportFileName)));
			foreach (var file in modelFiles)
			{
				itemGroup.Add(new XElement("Compile", new XAttribute("Include", file)));
			}
		}

		foreach (var package in script.Packages)
		{
			itemGroup.Add(new XElement("PackageReference",
				new XAttribute("Include", package.Id),
				new XAttribute("Version", package.Version)));
		}

		return new XElement("Project",
			new XAttribute("Sdk", "Microsoft.NET.Sdk"),
			propertyGroup,
			itemGroup).ToString() + Environment.NewLine;
	}

	private static void WriteIfChanged(string path, string content)
	{
		if (File.Exists(path) && File.ReadAllText(path) == content)
		{
			return;
		}

		File.WriteAllText(path, content);
	}

	private static string Resource(string name)
	{
		// The resource name is the fixed prefix plus the file name; a missing resource fails on
		// first use of that Lazy, not at startup.
		using var stream = typeof(ProjectGenerator).Assembly.GetManifestResourceStream("RunThat.ScriptSupport." + name)
			?? throw new InvalidOperationException($"Embedded {name} resource is missing.");
		using var reader = new StreamReader(stream);
		return reader.ReadToEnd();
	}
}
