namespace RunThat.Engine;

/// <summary>
/// A database a script can connect to through <c>run-db</c>: the package that brings its ADO.NET
/// driver, and the Entity Framework Core provider to run that driver's connection through.
/// </summary>
/// <remarks>
/// A provider is named on the command line by its <see cref="Id"/>.
/// </remarks>
public sealed record DatabaseProvider(
    string Id,
    string DisplayName,
    DatabaseDriver Driver,
    string RecommendedVersion,
    IReadOnlyList<DatabaseDriver> OtherDrivers,
    IReadOnlyList<string> PackagesThatBringTheDriver,
    EfCoreProvider EfCore)
{
    /// <summary>
    /// The <c>#:package</c> reference put in a <c>.cs</c> script when the user has not
    /// named one of this provider's driver packages themselves.
    /// </summary>
    public string PackageLine => $"#:package {Driver.PackageId}@{RecommendedVersion}";
}

/// <summary>
/// The catalogue of supported databases, with lookups by command-line name and by a script's
/// package references.
/// </summary>
public static class DatabaseProviders
{
    /// <summary>
    /// Each Id must be lower case and unique, or Find cannot reach it. UseCall is a format string:
    /// {0} is the options builder and {1} the connection; the MySQL entry also takes {2}, a server
    /// version string parsed at run time, so whatever formats it must supply a third argument.
    /// </summary>
    public static readonly IReadOnlyList<DatabaseProvider> All =
    [
        new(
            "sqlserver",
            "SQL Server",
            new DatabaseDriver("Microsoft.Data.SqlClient", "Microsoft.Data.SqlClient.SqlConnection"),
            RecommendedVersion: "7.1.2",
            OtherDrivers: [new DatabaseDriver("System.Data.SqlClient", "System.Data.SqlClient.SqlConnection")],
            PackagesThatBringTheDriver: ["Microsoft.EntityFrameworkCore.SqlServer"],
            EfCore: new EfCoreProvider(
                "Microsoft.EntityFrameworkCore.SqlServer",
                RecommendedVersion: "10.0.15",
                UseCall: "{0}.UseSqlServer({1})")),

        new(
            "postgresql",
            "PostgreSQL",
            new DatabaseDriver("Npgsql", "Npgsql.NpgsqlConnection"),
            RecommendedVersion: "11.0.0",
            OtherDrivers: [],
            PackagesThatBringTheDriver: ["Npgsql.EntityFrameworkCore.PostgreSQL"],
            EfCore: new EfCoreProvider(
                "Npgsql.EntityFrameworkCore.PostgreSQL",
                RecommendedVersion: "10.0.4",
                UseCall: "{0}.UseNpgsql({1})")),

        new(
            "mysql",
            "MySQL",
            new DatabaseDriver("MySqlConnector", "MySqlConnector.MySqlConnection"),
            RecommendedVersion: "3.0.0",
            OtherDrivers: [new DatabaseDriver("MySql.Data", "MySql.Data.MySqlClient.MySqlConnection")],
            PackagesThatBringTheDriver: ["Pomelo.EntityFrameworkCore.MySql"],
            EfCore: new EfCoreProvider(
                "Pomelo.EntityFrameworkCore.MySql",
                RecommendedVersion: "9.0.0",
                UseCall: "{0}.UseMySql({1}, global::Microsoft.EntityFrameworkCore.ServerVersion.Parse({2}))")),

        new(
            "sqlite",
            "SQLite",
            new DatabaseDriver("Microsoft.Data.Sqlite", "Microsoft.Data.Sqlite.SqliteConnection"),
            RecommendedVersion: "11.0.0",

            // Alternative driver packages; naming one in the script makes the decision for it.
            OtherDrivers:
            [
                new DatabaseDriver("Microsoft.Data.Sqlite.Core", "Microsoft.Data.Sqlite.SqliteConnection"),
                new DatabaseDriver("System.Data.SQLite", "System.Data.SQLite.SQLiteConnection"),
                new DatabaseDriver("System.Data.SQLite.Core", "System.Data.SQLite.SQLiteConnection"),
            ],
            PackagesThatBringTheDriver: ["Microsoft.EntityFrameworkCore.Sqlite"],
            EfCore: new EfCoreProvider(
                "Microsoft.EntityFrameworkCore.Sqlite",
                RecommendedVersion: "10.0.15",
                UseCall: "{0}.UseSqlite({1})")),

        new(
            "oracle",
            "Oracle",
            new DatabaseDriver("Oracle.ManagedDataAccess.Core", "Oracle.ManagedDataAccess.Client.OracleConnection"),
            RecommendedVersion: "23.26.401",
            OtherDrivers: [],
            PackagesThatBringTheDriver: ["Oracle.EntityFrameworkCore"],
            EfCore: new EfCoreProvider(
                "Oracle.EntityFrameworkCore",
                RecommendedVersion: "10.23.26400",
                UseCall: "{0}.UseOracle({1})")),
    ];

    /// <summary>
    /// The id is normalized before comparing, so " Postgres " finds "postgresql"; ids in All must
    /// already be lower case, since the comparison is ordinal.
    /// </summary>
    public static DatabaseProvider? Find(string id) => All.FirstOrDefault(p => string.Equals(p.Id, Normalize(id), StringComparison.Ordinal));

    /// <summary>
    /// Finds the providers a script's package references point to, with the connection type
    /// each one brings: a provider matches when the script names one of its driver packages,
    /// or else one of the packages that bring its driver in.
    /// </summary>
    public static IReadOnlyList<(DatabaseProvider Provider, string? Type)> InScript(IEnumerable<PackageRef> packages)
    {
        // Package ids are compared ignoring case, so "npgsql" and "Npgsql" both match; duplicate
        // references collapse into one entry.
        var ids = packages.Select(p => p.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var found = new List<(DatabaseProvider, string?)>();

        // Results follow the order of All, and one script can match several providers; each
        // provider appears at most once.
        foreach (var provider in All)
        {
            // The main driver is checked before the alternatives, so a script naming both gets the
            // main driver's connection type; among alternatives, list order decides.
            var driver = new[] { provider.Driver }.Concat(provider.OtherDrivers)
                                                  .FirstOrDefault(d => ids.Contains(d.PackageId));

            // A named driver package wins over a package that only brings a driver in, because it
            // fixes which connection type the script uses; the bringing package falls back to the
            // main driver's type.
            if (driver is not null)
                found.Add((provider, driver.ConnectionType));
            else if (provider.PackagesThatBringTheDriver.Any(ids.Contains))
                found.Add((provider, provider.Driver.ConnectionType));
        }

        // Empty when no reference matches, never null.
        return found;
    }

    /// <summary>
    /// Turns a provider name as typed on the command line into the id it is listed under.
    /// </summary>
    public static string Normalize(string provider) => provider.Trim().ToLowerInvariant() switch
    {
        "postgres" => "postgresql",
        _ => provider.Trim().ToLowerInvariant()
    };

    /// <summary>
    /// The reference to the provider's EF Core package among the given packages, if any.
    /// </summary>
    public static PackageRef? EfCoreIn(IEnumerable<PackageRef> packages, DatabaseProvider provider) => packages.FirstOrDefault(p
        => string.Equals(p.Id, provider.EfCore.PackageId, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// The EF Core provider for a database. UseCall is the format string for the call that configures a
/// context options builder with the connection.
/// </summary>
public sealed record EfCoreProvider(string PackageId, string RecommendedVersion, string UseCall)
{
    /// <summary>
    /// The <c>#:package</c> reference for this EF Core provider package.
    /// </summary>
    public string PackageLine => $"#:package {PackageId}@{RecommendedVersion}";
}

/// <summary>
/// The result of running a process; Truncated is true when Output holds only part of what was
/// written.
/// </summary>
public sealed record ProcessResult(int ExitCode, string Output, bool Truncated = false);

/// <summary>
/// The .NET host binary and the installation root it was found in.
/// </summary>
internal sealed record DotNetLocation(string FileName, string Root);
