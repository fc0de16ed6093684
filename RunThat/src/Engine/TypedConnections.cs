namespace RunThat.Engine;

/// <summary>
/// One `#:connection` in a script, resolved against its packages. Mode is how the script asked for it,
/// and Model is the model the script's snapshot holds for it, when it has one.
/// </summary>
public sealed record TypedConnection(string Name, string Identifier, DatabaseProvider? Provider, string? ConnectionType, string? Problem, ConnectionMode Mode = ConnectionMode.Plain, SnapshotConnection? Model = null)
{
    public string ModelFileName => "Model." + Identifier + ".g.cs";
}

/// <summary>
/// Turns a script's `#:connection` names into typed members of the static `Db` class: `Db.Sales.Open()` instead
/// of `Connections.Open("Sales")`. Every connection is checked without opening one: an unknown provider, a missing
/// driver and a name that collides with another are reported on the connection rather than when the script touches it.
/// With the EF Core packages in the script and a schema snapshot for it, `#:connection Sales sqlserver efcore`
/// also types it as `Db.Sales.CreateContext()`, against the model the snapshot recorded.
/// </summary>
public static class TypedConnections
{
    public static IReadOnlyList<TypedConnection> Resolve(ParsedScript script, SchemaSnapshot? snapshot = null)
    {
        var drivers = DatabaseProviders.InScript(script.Packages);
        var resolved = new List<TypedConnection>();
        var taken = new HashSet<string>(StringComparer.Ordinal);

        foreach (string name in script.Connections)
        {
            string identifier = IdentifierFor(name);
            if (!taken.Add(identifier))
            {
                // Two names can collapse to the same identifier: "sales_eu" and "sales-eu" both become Db.sales_eu.
                resolved.Add(new TypedConnection(name, identifier, null, null, $"Db.{identifier} is already used by another connection. Use Connections.Get(\"{name}\") for this one, or rename it."));
                continue;
            }

            if (script.ModeOf(name) == ConnectionMode.EfCore)
            {
                resolved.Add(ResolveEfCore(script, name, identifier, drivers, snapshot));
                continue;
            }

            if (script.ConnectionProviders.TryGetValue(name, out string? chosen))
            {
                var provider = DatabaseProviders.Find(chosen);
                var driver = drivers.FirstOrDefault(d => d.Provider == provider);
                resolved.Add(driver.Provider is null
                    ? new TypedConnection(name, identifier, provider, null, $"Connection '{name}' is {provider!.DisplayName}, but the script has no {provider.DisplayName} driver. Add `{provider.PackageLine}`.")
                    : new TypedConnection(name, identifier, provider, driver.Type, null));
                continue;
            }

            // Written without a provider: only fine when there is exactly one database, otherwise say which one it is.
            resolved.Add(drivers.Count switch
            {
                0 => new TypedConnection(name, identifier, null, null, $"The script has no database driver for connection '{name}'. Add one, for example `{DatabaseProviders.All[0].PackageLine}`, " +
                    $"or use Connections.Get(\"{name}\") with your own."),
                1 => new TypedConnection(name, identifier, drivers[0].Provider, drivers[0].Type, null),
                _ => new TypedConnection(name, identifier, null, null, $"The script has drivers for {string.Join(" and ", drivers.Select(d => d.Provider.DisplayName))}, so say which one '{name}' is, " +
                    $"for example `#:connection {name} {drivers[0].Provider.Id}`."),
            });
        }

        return resolved;
    }

    private static TypedConnection ResolveEfCore(ParsedScript script, string name, string identifier, IReadOnlyList<(DatabaseProvider Provider, string Type)> drivers, SchemaSnapshot? snapshot)
    {
        string file = Path.GetFileName(script.Path);
        string snapshotFile = Path.GetFileName(SchemaSnapshot.PathFor(script.Path));
        SnapshotConnection? model = null;
        snapshot?.Connections.TryGetValue(name, out model);

        DatabaseProvider? provider = null;

        TypedConnection Fail(string problem) => new(name, identifier, provider, null, problem, ConnectionMode.EfCore);

        if (script.ConnectionProviders.TryGetValue(name, out string? written))
        {
            provider = DatabaseProviders.Find(written);
        }
        else if (drivers.Count == 1)
        {
            provider = drivers[0].Provider;
        }
        else if (model is not null)
        {
            provider = DatabaseProviders.Find(model.Provider);
        }

        if (provider is null)
        {
            return Fail(drivers.Count == 0
                ? $"Connection '{name}' uses EF Core, but the script doesn't say what kind of database it is. Add its EF Core provider, " +
                  $"for example `{DatabaseProviders.All[0].EfCore.PackageLine}`, or write the kind: `#:connection {name} sqlserver efcore`."
                : $"The script has drivers for {string.Join(" and ", drivers.Select(d => d.Provider.DisplayName))}, so say which one '{name}' is, " +
                  $"for example `#:connection {name} {drivers[0].Provider.Id} efcore`.");
        }

        if (DatabaseProviders.EfCoreIn(script.Packages, provider) is null)
        {
            return Fail($"Connection '{name}' uses EF Core, but the script has no EF Core provider for {provider.DisplayName}. Add `{provider.EfCore.PackageLine}`, " +
                        "or remove efcore from the #:connection line for a plain connection.");
        }

        if (model is null)
        {
            return Fail($"Connection '{name}' uses EF Core, but {snapshotFile} has no model for it yet. " +
                         $"`runthat lock {file}` or a run that isn't --frozen takes one (every table and view, up to {ISchemaModelSource.AutomaticTableLimit}), or pick the tables with " +
                         $"`runthat db model {name} --script {file} --table <t>...`. Commit {snapshotFile}.");
        }

        if (DatabaseProviders.Find(model.Provider) != provider)
        {
            return Fail($"The model for '{name}' in {snapshotFile} was taken from {model.Provider}, but the connection is {provider.Id}. " +
                        $"Take it again with `runthat db model {name} --script {file}`.");
        }

        var driver = drivers.FirstOrDefault(d => d.Provider == provider);
        return new TypedConnection(name, identifier, provider, driver.Type ?? provider.Driver.ConnectionType, null, ConnectionMode.EfCore, model);
    }

    /// <summary>The Db class the script sees, as C# source.</summary>
    public static string Generate(ParsedScript script, SchemaSnapshot? snapshot = null)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("// <auto-generated> by runthat from the script's #:connection and #:package lines. </auto-generated>");
        sb.AppendLine("#nullable enable");
        sb.AppendLine("namespace RunThat.ScriptSupport;");
        sb.AppendLine();

        var connections = Resolve(script, snapshot);
        if (connections.Count == 0)
        {
            return sb.ToString();
        }

        sb.AppendLine("/// <summary>The script's database connections. Each Open() returns a new pooled connection, so use one per task.</summary>");
        sb.AppendLine("public static partial class Db");
        sb.AppendLine("{");
        foreach (var connection in connections)
        {
            if (connection.ConnectionType is not null && connection.Model is not null)
            {
                // The model's namespace is per connection, so two EF Core connections in one script don't generate
                // two classes of the same name.
                string contextNamespace = EfModelWriter.NamespaceFor(connection.Identifier);
                string context = "global::" + contextNamespace + "." + EfModelWriter.ContextNameFor(connection.Identifier);
                sb.AppendLine($"    /// <summary>The {connection.Name} connection ({connection.Provider!.DisplayName}, EF Core). CreateContext() returns a new context: use one per task.</summary>");
                sb.AppendLine($"    public static global::RunThat.ScriptSupport.DbContextSource<{context}, global::{connection.ConnectionType}> @{connection.Identifier} {{ get; }} =");
                sb.AppendLine($"        new(\"{connection.Name}\", \"{connection.Provider.Id}\", connectionString => new global::{connection.ConnectionType}(connectionString),");
                sb.AppendLine($"            {context}.Configure, options => new {context}(options));");
            }
            else if (connection.ConnectionType is not null)
            {
                sb.AppendLine($"    /// <summary>The {connection.Name} connection ({connection.Provider!.DisplayName}).</summary>");
                sb.AppendLine($"    public static global::RunThat.ScriptSupport.DbConnectionSource<global::{connection.ConnectionType}> @{connection.Identifier} {{ get; }} =");
                sb.AppendLine($"        new(\"{connection.Name}\", \"{connection.Provider.Id}\", connectionString => new global::{connection.ConnectionType}(connectionString));");
            }
            else
            {
                sb.AppendLine($"    [global::System.Obsolete(\"{Escape(connection.Problem!)}\", true)]");
                sb.AppendLine($"    public static global::RunThat.ScriptSupport.DbConnectionSource<global::System.Data.Common.DbConnection> @{connection.Identifier} => throw new global::System.InvalidOperationException();");
            }
        }
        sb.AppendLine("}");

        return sb.ToString();
    }

    /// <summary>The DbContext classes the script sees: one file per connection that has EF Core modeled, with a path that's stable across runs.</summary>
    public static IReadOnlyList<(string FileName, string Source)> Models(ParsedScript script, SchemaSnapshot snapshot) =>
        Resolve(script, snapshot).Where(c => c.Model is not null && c.Problem is null)
            .Select(c => (c.ModelFileName, EfModelWriter.Write(c.Name, c.Identifier, c.Model!, c.Provider!)))
            .ToList();

    /// <summary>The C# identifier a connection name is exposed as: Db.Sales for "Sales", Db.sales_eu for "sales-eu".</summary>
    public static string IdentifierFor(string name)
    {
        var identifier = new System.Text.StringBuilder(name.Length);
        foreach (char c in name)
        {
            identifier.Append(char.IsAsciiLetterOrDigit(c) || c == '_' ? c : '_');
        }
        return identifier.ToString();
    }

    private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
