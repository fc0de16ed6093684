/*
 * Splits a script's text on '\n' and scans every line, not just the top, for `#:` directives. Each
 * directive line is blanked and dispatched by keyword to a parser that checks it. A valid
 * directive lands in one of the shared collections, and a bad one becomes a diagnostic tagged with
 * its line number. A shebang on the first line is blanked too, and the rejoined text becomes the
 * script's code, so the code keeps the script's line count.
 */
using System.Text.RegularExpressions;

namespace RunThat.Engine;

/// <summary>
/// Reads the `#:` directives a runthat script puts at the top of the file: its packages, its
/// properties, its database connections and its SDK.
/// </summary>
public static partial class ScriptParser
{
    /// <summary>Properties runthat owns for the generated project. A script may not set these.</summary>
    public static readonly IReadOnlySet<string> ReservedProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "OutputType",
        "AssemblyName",
        "OutputPath",
        "AppendTargetFrameworkToOutputPath",
        "EnableDefaultCompileItems",
        "RestorePackagesWithLockFile",
        "NuGetLockFilePath",
        "RestoreLockedMode",
    };

    /// <summary>
    /// Resolves the path first, so a missing script is reported with its full path and the parsed
    /// script records the full path.
    /// </summary>
    public static ParsedScript ParseFile(string path)
    {
        string full = Path.GetFullPath(path);
        if (!File.Exists(full))
        {
            throw new RunThatException($"Script not found: {full}");
        }

        return Parse(full, File.ReadAllText(full));
    }

    public static ParsedScript Parse(string path, string text)
    {
        // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, so each blanked line keeps
        // that '\r' and the join below gives back the script's original line endings.
        string[] source = text.Split('\n');
        var packages = new List<PackageRef>();
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<ScriptDiagnostic>();
        var connections = new List<string>();
        var providers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var modes = new Dictionary<string, ConnectionMode>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < source.Length; i++)
        {
            string rawLine = source[i];
            string ending = rawLine.EndsWith('\r') ? "\r" : "";
            string line = rawLine.Trim();
            int lineNumber = i + 1;

            // Only the very first line may be a shebang; a later line starting with "#!" stays in
            // the code.
            if (i == 0 && line.StartsWith("#!", StringComparison.Ordinal))
            {
                source[i] = ending;
                continue;
            }

            if (!line.StartsWith("#:", StringComparison.Ordinal))
            {
                continue;
            }

            // The directive is blanked, not removed, so lines in the compiled code still match
            // line numbers in the script.
            source[i] = ending;

            string directive = line[2..].Trim();
            int space = directive.IndexOfAny(SpaceOrTab);
            string keyword = space < 0 ? directive : directive[..space];
            string argument = space < 0 ? "" : directive[(space + 1)..].Trim();

            switch (keyword)
            {
                case "package":
                    ParsePackage(argument, lineNumber, packages, errors);
                    break;

                case "property":
                    ParseProperty(argument, lineNumber, properties, errors);
                    break;

                case "connection":
                    ParseConnection(argument, lineNumber, connections, providers, modes, errors);
                    break;

                case "sdk":
                    // Any "@version" after the SDK name is dropped, and a supported SDK records
                    // nothing.
                    string sdk = argument.Split('@', 2)[0].Trim();
                    if (!string.Equals(sdk, "Microsoft.NET.Sdk", StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(new ScriptDiagnostic(lineNumber, $"SDK '{sdk}' isn't supported yet. Only Microsoft.NET.Sdk is supported."));
                    }
                    break;

                default:
                    errors.Add(new ScriptDiagnostic(lineNumber, $"Unknown directive '#:{keyword}'. Supported directives: #:package, #:property, #:connection, #:sdk."));
                    break;
            }
        }

        return new ParsedScript
        {
            Path = path,
            Packages = packages,
            Properties = properties,
            Connections = connections,
            ConnectionProviders = providers,
            ConnectionModes = modes,
            Errors = errors,
            Code = string.Join('\n', source),
        };
    }

    private static readonly char[] SpaceOrTab = [' ', '\t'];

    /// <summary>
    /// These characters pass the version pattern but mark wildcards or ranges, so ParsePackage
    /// rejects them after the pattern check.
    /// </summary>
    private static readonly char[] FloatingSigns = ['*', '[', '(', ','];

    /// <summary>The mode a word names in a #:connection line, or null when it isn't a mode.</summary>
    public static ConnectionMode? ModeFor(string word) =>
        word.ToLowerInvariant() switch
        {
            "efcore" or "ef" => ConnectionMode.EfCore,
            "ado" or "plain" => ConnectionMode.Plain,
            _ => null,
        };

    /// <summary>
    /// The first word is the name, and the other words may give one provider and one mode in either
    /// order. A repeated provider or mode, or an unknown word, reports one diagnostic, and the
    /// connection isn't added.
    /// </summary>
    private static void ParseConnection(string argument, int line, List<string> connections, Dictionary<string, string> providers, Dictionary<string, ConnectionMode> modes, List<ScriptDiagnostic> errors)
    {
        string[] parts = argument.Split(SpaceOrTab, StringSplitOptions.RemoveEmptyEntries);
        string name = parts.Length > 0 ? parts[0] : "";
        if (!ConnectionStore.IsValidName(name))
        {
            errors.Add(new ScriptDiagnostic(line, name.Length == 0
                ? "#:connection needs a name, for example #:connection Sales."
                : $"'{name}' isn't a valid connection name. Use letters, digits, '.', '-' and '_', starting with a letter."));
            return;
        }

        string? provider = null;
        ConnectionMode? mode = null;
        foreach (string word in parts.Skip(1))
        {
            DatabaseProvider? found = DatabaseProviders.Find(word);
            if (found is not null && provider is null)
            {
                provider = found.Id;
                continue;
            }

            if (ModeFor(word) is ConnectionMode named && mode is null)
            {
                mode = named;
                continue;
            }

            // A word that is a real provider or mode reaches this point only as a second one of
            // its kind, so it gets the usage hint; any other word gets the list of known kinds.
            errors.Add(new ScriptDiagnostic(line,
                DatabaseProviders.Find(word) is not null || ModeFor(word) is not null
                    ? $"#:connection takes a name, optionally the kind of database, and optionally efcore, for example #:connection {name} sqlserver efcore."
                    : $"'{word}' isn't a kind of database or a connection mode runthat knows. Kinds: {string.Join(", ", DatabaseProviders.All.Select(p => p.Id))}. " +
                      $"Mode: efcore, for an EF Core DbContext (leave it out for a plain connection)."));
            return;
        }

        // The duplicate check runs after the word checks and ignores case, so "Sales" and "sales"
        // collide.
        if (connections.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            errors.Add(new ScriptDiagnostic(line, $"Connection '{name}' is listed more than once."));
            return;
        }

        connections.Add(name);
        if (provider is not null)
        {
            providers[name] = provider;
        }

        // Only EfCore is recorded, so writing "plain" or "ado" leaves the same state as writing no
        // mode.
        if (mode == ConnectionMode.EfCore)
        {
            modes[name] = mode.Value;
        }
    }

    private static void ParsePackage(string argument, int line, List<PackageRef> packages, List<ScriptDiagnostic> errors)
    {
        int at = argument.IndexOf('@');
        string id = (at < 0 ? argument : argument[..at]).Trim();
        string version = at < 0 ? "" : argument[(at + 1)..].Trim();

        if (id.Length == 0)
        {
            errors.Add(new ScriptDiagnostic(line, "#:package needs a package name and version, for example #:package Dapper@2.1.35."));
            return;
        }

        if (!PackageIdPattern().IsMatch(id))
        {
            errors.Add(new ScriptDiagnostic(line, $"'{id}' isn't a valid package name."));
            return;
        }

        if (version.Length == 0)
        {
            errors.Add(new ScriptDiagnostic(line, $"Package '{id}' has no version. Pin one so every machine uses the same package, for example #:package {id}@1.2.3."));
            return;
        }

        if (!PackageVersionPattern().IsMatch(version))
        {
            errors.Add(new ScriptDiagnostic(line, $"'{version}' isn't a valid version for package '{id}'."));
            return;
        }

        // For example, "1.*" and "[1.0,2.0)" both match PackageVersionPattern, but each holds a
        // floating sign and is rejected here.
        if (version.IndexOfAny(FloatingSigns) >= 0)
        {
            errors.Add(new ScriptDiagnostic(line, $"'{version}' for package '{id}' is a floating version or a range. Pin an exact version, for example #:package {id}@1.2.3, so every machine gets the same package."));
            return;
        }

        // The first listing of an id wins, compared without case; later listings only add a
        // diagnostic.
        if (packages.Any(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add(new ScriptDiagnostic(line, $"Package '{id}' is listed more than once."));
            return;
        }

        packages.Add(new PackageRef(id, version));
    }

    private static void ParseProperty(string argument, int line, Dictionary<string, string> properties, List<ScriptDiagnostic> errors)
    {
        // An index of zero or below covers both a missing '=' and an empty name like "=x". The
        // split is at the first '=', so the value may itself contain '=' or be empty.
        int equals = argument.IndexOf('=');
        if (equals <= 0)
        {
            errors.Add(new ScriptDiagnostic(line, "#:property needs a name and value, for example #:property TargetFramework=net10.0."));
            return;
        }

        string name = argument[..equals].Trim();
        string value = argument[(equals + 1)..].Trim();

        if (!PropertyNamePattern().IsMatch(name))
        {
            errors.Add(new ScriptDiagnostic(line, $"'{name}' isn't a valid property name."));
            return;
        }

        // The reserved set ignores case, so "outputtype" is refused as well.
        if (ReservedProperties.Contains(name))
        {
            errors.Add(new ScriptDiagnostic(line, $"Property '{name}' is managed by runthat and can't be set in a script."));
            return;
        }

        // Properties are keyed without case, so a later line for the same name replaces the
        // earlier value.
        properties[name] = value;
    }

    /// <summary>
    /// Package ids must start with an ASCII letter, digit or underscore, followed by letters,
    /// digits, '.', '-' or '_'.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_][A-Za-z0-9_.\-]*$")]
    private static partial Regex PackageIdPattern();

    /// <summary>
    /// This pattern accepts range and wildcard characters on purpose; the FloatingSigns check
    /// rejects them afterwards.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Za-z.\-+*\[\]\(\), ]+$")]
    private static partial Regex PackageVersionPattern();

    /// <summary>
    /// Property names are ASCII letters, digits and underscores, and can't start with a digit.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex PropertyNamePattern();
}
