using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RunThat.Engine;

/// <summary>
/// This machine's named connection strings: connections.json in the workspace root, a map from name to { provider, protection, value }. protection "dpapi"
/// means Windows has the string protected by the signed-in user (read on Windows, useless elsewhere but still listable); "none" means the string
/// is stored as-is (macOS and Linux). Scripts find a connection two ways:
/// the environment variable for the name, which always wins, or this file resolved at spawn.
/// </summary>
public sealed partial class ConnectionStore(Workspace workspace)
{
    /// <summary>What runthat knows how to resolve a connection of.</summary>
    public static readonly IReadOnlyList<string> Providers = ["sqlserver", "postgresql", "mysql", "sqlite", "oracle", "other"];

    /// <summary>A scoping tag, not a credential.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("runthat connection v1");

    /// <summary>Where connections.json lives, whether or not it exists yet.</summary>
    public string FilePath { get; } = Path.Combine(workspace.Root, "connections.json");

    /// <summary>A single safe path segment: letters, digits, dot, dash, underscore, starting with a letter. Env vars, file names and JSON keys all fit.</summary>
    public static bool IsValidName(string name) => NamePattern().IsMatch(name);

    /// <summary>The folder a named database's schema is cached under (lower-cased name).</summary>
    public string SchemaCacheFolder(string name) => Path.Combine(workspace.Root, "schema", name.ToLowerInvariant());

    /// <summary>Every saved connection with its provider, sorted by name case-insensitively. Never decrypts a protected string.</summary>
    public IReadOnlyList<ConnectionInfo> List() =>
        new List<ConnectionInfo>(Entries()
            .Select(e => new ConnectionInfo(e.Key, DatabaseProviders.Normalize(e.Value?["provider"]?.GetValue<string>() ?? "other")))
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase));

    /// <exception cref="RunThatException">The name isn't usable, the provider isn't one, or the name is taken and replace wasn't asked for.</exception>
    public void Add(string name, string provider, string connectionString, bool replace = false)
    {
        if (!IsValidName(name))
        {
            throw new RunThatException($"'{name}' isn't a valid connection name. Use letters, digits, '.', '-' and '_', starting with a letter.");
        }

        provider = DatabaseProviders.Normalize(provider);
        if (!Providers.Contains(provider))
        {
            throw new RunThatException($"'{provider}' isn't a provider runthat knows. Use one of: {string.Join(", ", Providers)}.");
        }

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new RunThatException("The connection string is empty.");
        }

        var root = Load();
        var connections = root["connections"]!.AsObject();
        // Names match case-insensitively, so "Prod" and "prod" are the same connection. The stored
        // key keeps the spelling it was first saved with until it is replaced.
        var existing = connections.Select(c => c.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null && !replace)
        {
            throw new RunThatException($"A connection named '{existing}' already exists. Use --replace to change it.");
        }

        if (existing is not null)
        {
            // The old key is removed first so that a replace under a different casing leaves one
            // entry, not two.
            connections.Remove(existing);
        }

        var (protection, value) = Protect(connectionString);
        connections[name] = new JsonObject { ["provider"] = provider, ["protection"] = protection, ["value"] = value };
        Save(root);
        // The schema is forgotten after saving, since a replaced connection may point at a
        // different database.
        ForgetSchema(name);
    }

    /// <summary>Whether <paramref name="name"/> was a saved connection here, resolved the way lookups work (case-insensitive).</summary>
    public bool Remove(string name)
    {
        var root = Load();
        var connections = root["connections"]!.AsObject();
        if (connections.Select(c => c.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) is not { } existing)
        {
            return false;
        }

        connections.Remove(existing);
        Save(root);
        // The stored spelling is passed on, though SchemaCacheFolder lower-cases either way.
        ForgetSchema(existing);
        return true;
    }

    /// <summary>The connection string for <paramref name="name"/>, or null when there isn't one. Throws when it can't be read here.</summary>
    public string? Get(string name)
    {
        // FirstOrDefault on key/value pairs gives a default pair with a null Value, which is how a
        // missing name shows up here.
        var entry = Entries().FirstOrDefault(e => string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        if (entry is null)
        {
            return null;
        }

        var protection = entry["protection"]?.GetValue<string>();
        // A missing value reads as an empty string, so an unprotected entry without a value
        // returns "" rather than null.
        var value = entry["value"]?.GetValue<string>() ?? "";
        return Unprotect(name, protection, value);
    }

    /// <summary>
    /// The environment to spawn a script with for the connections it uses: one variable per name, taken from the file here. A connection already
    /// set as an environment variable is left alone, so whatever the environment says wins. Throws, listing the names, when one is in neither place.
    /// </summary>
    public IReadOnlyDictionary<string, string> EnvironmentFor(IReadOnlyList<string> names, string scriptName)
    {
        var overrides = new Dictionary<string, string>(StringComparer.Ordinal);
        var missing = new List<string>();
        foreach (var name in names)
        {
            var variable = ScriptSupport.Connections.EnvironmentVariableFor(name);
            // An empty variable counts as unset, so the file's copy is used in that case.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
            {
                continue; // the environment wins; don't even decrypt the file's copy
            }

            if (Get(name) is { } value)
            {
                overrides[variable] = value;
            }
            else
            {
                missing.Add(name);
            }
        }

        if (missing.Count > 0)
        {
            // Every missing name is gathered before throwing, so a single error lists them all.
            // The add hint shows only the first name.
            throw new RunThatException($"{scriptName} uses {(missing.Count == 1 ? "a connection" : "connections")} this machine doesn't have: {string.Join(", ", missing)}. " +
                $"Add {(missing.Count == 1 ? "it" : "each one")} with `runthat connection add {missing[0]} --provider <kind>`, " +
                $"or set {string.Join(", ", missing.Select(ScriptSupport.Connections.EnvironmentVariableFor))}.");
        }

        return overrides;
    }

    /// <summary>Where <paramref name="name"/> would come from right now: an environment variable, the file, or nowhere.</summary>
    public string? Source(string name)
    {
        var variable = ScriptSupport.Connections.EnvironmentVariableFor(name);
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
        {
            return $"the {variable} environment variable";
        }

        return Entries().Any(e => string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase)) ? "this machine's saved connections" : null;
    }

    /// <summary>Drop the cache of a named database's schema, so it's fetched again next time. A missing cache is nothing to drop.</summary>
    private void ForgetSchema(string name)
    {
        var folder = SchemaCacheFolder(name);
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The connections object's entries, in file order.</summary>
    private IEnumerable<KeyValuePair<string, JsonNode?>> Entries() => Load()["connections"]!.AsObject().ToList();

    /// <summary>The document, with a connections object, ready for a caller to modify in place.</summary>
    private JsonObject Load()
    {
        if (!File.Exists(FilePath))
        {
            return new JsonObject { ["version"] = 1, ["connections"] = new JsonObject() };
        }

        try
        {
            // Null JSON, or a root that isn't an object, is treated as damage. AsObject throws
            // InvalidOperationException for the second case, which the handler below catches.
            if (JsonNode.Parse(File.ReadAllText(FilePath))?.AsObject() is not { } root)
            {
                throw new JsonException("empty");
            }

            // A file whose connections property is missing or not an object is repaired in memory,
            // and the next Save writes the fix back.
            if (root["connections"] is not JsonObject)
            {
                root["connections"] = new JsonObject();
            }

            return root;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            throw new RunThatException($"{FilePath} is damaged ({e.Message}). Fix or delete it, then add the connections again.");
        }
    }

    /// <summary>Writes a temp file beside it, then moves it over it.</summary>
    private void Save(JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // A unique temp name keeps concurrent saves from writing into the same temp file.
        var temp = FilePath + $".{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + Environment.NewLine);
        if (!OperatingSystem.IsWindows()) // umask would otherwise leave the string readable by everyone on the box
        {
            // Permissions are set before the move, so the final file is never readable by others,
            // even briefly.
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        // Moving with overwrite replaces the whole file at once, so readers see either the old
        // document or the new one, never a half-written one.
        File.Move(temp, FilePath, overwrite: true);
    }

    private static (string Protection, string Value) Protect(string connectionString)
    {
        if (!OperatingSystem.IsWindows())
        {
            return ("none", connectionString);
        }

        // The entropy must be the same when unprotecting. Changing it makes every saved dpapi
        // string fail to decrypt.
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(connectionString), Entropy, DataProtectionScope.CurrentUser);
        return ("dpapi", Convert.ToBase64String(cipher));
    }

    private string? Unprotect(string name, string? protection, string value)
    {
        // Any protection other than "dpapi", including a missing one, returns the value exactly as
        // stored.
        if (protection != "dpapi")
        {
            return value; // "none" (or anything else), read as stored
        }

        if (!OperatingSystem.IsWindows())
        {
            throw new RunThatException($"Connection '{name}' was saved on Windows and can't be read here. Add it again on this machine.");
        }

        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            // DPAPI protects to the user account, not just the machine: the same login on another computer is the common way to land here
            throw new RunThatException($"Connection '{name}' in {FilePath} can't be decrypted (it was saved by another Windows user or machine). Add it again with --replace.");
        }
    }

    /// <summary>
    /// With the first letter plus up to 63 more characters, names are 1 to 64 characters long.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_.\-]{0,63}$")]
    private static partial Regex NamePattern();
}
