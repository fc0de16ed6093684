/*
 * Tests the db sub-commands by calling DbCommands.RunAsync in process through Db, which swaps
 * Console.Out for a StringWriter so the printed text can be checked. Env sets an environment
 * variable for a test's span and restores the previous value on dispose. Each theory case first
 * rebuilds the same two tables and one view through Make, then runs test, schema, record and model
 * against them. Connection strings are read from the variables that Env.Variable derives from the
 * connection names Name gives, and RUNTHAT_HOME points at the test folder's own home.
 */
using System.Data.Common;
using System.Text.Json;
using RunThat.Database;

namespace RunThat.Tests.Database;

/// <summary>
/// `runthat db` against SQLite in process and the PostgreSQL and MariaDB servers .ci/run starts,
/// whose connection strings it sets in RUNTHAT_CONNECTION_TEST_POSTGRESQL and _TEST_MARIADB.
/// </summary>
[Collection("Environment")]
public class DbCommandsTests
{
    /// <summary>
    /// Each row gives the provider, the schema that holds the tables in that database, and the C#
    /// type the record is expected to give the identity column: long for SQLite, int for the
    /// others.
    /// </summary>
    [Theory]
    [InlineData("sqlite", "main", "long")]
    [InlineData("postgresql", "public", "int")]
    [InlineData("mysql", "runthat", "int")]
    public async Task Db_commands_test_list_record_and_model_a_database(string provider, string schema, string idType)
    {
        using var folder = new TestFolder();
        var name = Name(provider);
        // The Env values are disposed in reverse order when the method ends, so RUNTHAT_HOME and
        // the SQLite variable are put back even when an assertion fails.
        using var env = new Env("RUNTHAT_HOME", folder.Home);
        // Only SQLite gets its connection string here, as a database file inside the test folder.
        // The PostgreSQL and MariaDB strings must already be set, or ConnectionString throws
        // before anything runs.
        using var sqlite = new Env("RUNTHAT_CONNECTION_TEST_SQLITE", $"Data Source={Path.Combine(folder.Path, "test.db")}");
        await Make(provider, ConnectionString(provider));

        // --provider is passed because no script supplies one. The line starts with ok, padding,
        // then the name and provider, as in "ok    test_sqlite (sqlite), server ".
        var (code, output) = await Db("test", name, "--provider", provider);
        Assert.Equal(0, code);
        Assert.StartsWith($"ok    {name} ({provider}), server ", output);

        (code, output) = await Db("schema", name, "--provider", provider);
        Assert.Equal(0, code);
        // Nothing has been read yet, so the first line of the first schema listing must not say
        // cached.
        Assert.DoesNotContain("cached", output.Split('\n')[0]);
        Assert.Contains("  table     customer (4 columns)", output);
        Assert.Contains("  table     region_code (3 columns)", output);
        Assert.Contains("  view      customer_name (2 columns)", output);
        // The id row has its type column and then the PK and identity markers. The country row
        // shows the composite foreign key as schema.table(columns), for example "->
        // public.region_code(country, code)" for PostgreSQL.
        Assert.Matches(@"\n      id +\S.*  PK identity\r?\n", output);
        Assert.Matches($@"\n      country +\S.*  -> {schema}\.region_code\(country, code\)\r?\n", output);

        // The second read is the cached one; --refresh reads the database again.
        (_, output) = await Db("schema", name, "--json", "--provider", provider);
        var json = JsonDocument.Parse(output).RootElement;
        Assert.True(json.GetProperty("cached").GetBoolean());
        // Objects are keyed by name within the schema the theory row gives; ToDictionary throws if
        // a name repeats.
        var objects = json.GetProperty("schemas").EnumerateArray().Single(s => s.GetProperty("name").GetString() == schema)
            .GetProperty("objects").EnumerateArray().ToDictionary(o => o.GetProperty("name").GetString()!);
        Assert.Equal("view", objects["customer_name"].GetProperty("kind").GetString());
        // The key columns come back in declaration order: country, then code.
        Assert.Equal(["country", "code"], objects["region_code"].GetProperty("columns").EnumerateArray()
            .Where(c => c.GetProperty("primaryKey").GetBoolean()).Select(c => c.GetProperty("name").GetString()));
        var key = objects["customer"].GetProperty("foreignKeys").EnumerateArray().Single();
        Assert.Equal("region_code", key.GetProperty("referencedTable").GetString());
        Assert.Equal(["country", "code"], key.GetProperty("columns").EnumerateArray().Select(c => c.GetString()));
        Assert.Equal(["country", "code"], key.GetProperty("referencedColumns").EnumerateArray().Select(c => c.GetString()));
        (_, output) = await Db("schema", name, "--refresh", "--json", "--provider", provider);
        Assert.False(JsonDocument.Parse(output).RootElement.GetProperty("cached").GetBoolean());

        (code, output) = await Db("record", name, "customer", "--provider", provider);
        Assert.Equal(0, code);
        Assert.Contains("public sealed record Customer", output);
        // The doubled braces in these interpolated patterns are literal braces, and idType fills
        // in long or int.
        Assert.Matches($@"public {idType} Id {{ get; init; }} // .*, primary key, identity\r?\n", output);
        Assert.Contains("public string Name { get; init; } = \"\";", output);
        Assert.Matches($@"public string\? Country {{ get; init; }} // .*, references {schema}\.region_code\r?\n", output);

        // The script's own #:connection line gives the provider.
        var script = folder.Write("report.cs", $"#:connection {name} {provider} efcore\nConsole.WriteLine(1);\n");
        // The model file sits beside the script with the extension swapped, so report.cs gives
        // report.schema.json.
        var model = Path.ChangeExtension(script, ".schema.json");
        (code, output) = await Db("model", name, "--script", script);
        Assert.Equal(0, code);
        // The counts match what Make creates: region_code and customer as tables, customer_name as
        // a view.
        Assert.StartsWith($"Saved the {name} model in report.schema.json: 2 tables and 1 view", output);
        var tables = JsonDocument.Parse(File.ReadAllText(model)).RootElement.GetProperty("connections").GetProperty(name).GetProperty("tables");
        // The two tables are listed before the view.
        Assert.Equal(["customer", "region_code", "customer_name"], tables.EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        (code, output) = await Db("model", name, "--script", script, "--remove");
        Assert.Equal(0, code);
        Assert.Equal($"Removed {name} from report.schema.json.", output.Trim());
        // The file held only this connection, so removing that connection leaves no file behind.
        Assert.False(File.Exists(model));
    }

    /// <summary>
    /// Only the server databases are covered, because a SQLite connection has no password to get
    /// wrong.
    /// </summary>
    [Theory]
    [InlineData("postgresql")]
    [InlineData("mysql")]
    public async Task Db_test_fails_with_exit_1_and_a_redacted_message_for_a_wrong_password(string provider)
    {
        using var folder = new TestFolder();
        using var env = new Env("RUNTHAT_HOME", folder.Home);
        // DbConnectionStringBuilder parses the real string and replaces only Password, so host,
        // port and user stay correct and the failure comes from authentication alone.
        var wrong = new DbConnectionStringBuilder { ConnectionString = ConnectionString(provider), ["Password"] = "not-the-password" };
        // This overrides the connection's own variable for this test, and Env restores it on
        // dispose.
        using var connection = new Env(Env.Variable(Name(provider)), wrong.ConnectionString);

        var (code, output) = await Db("test", Name(provider), "--provider", provider);

        Assert.Equal(1, code);
        Assert.StartsWith($"FAIL  {Name(provider)} ({provider}) after ", output);
        // The second line of output must mention runthat, and the wrong password must not appear
        // anywhere in the output.
        Assert.Contains("runthat", output.Split('\n')[1]);
        Assert.DoesNotContain("not-the-password", output);
    }

    [Fact]
    public void A_column_named_like_its_table_gets_a_Value_suffix_and_the_AS_hint_that_maps_it()
    {
        // A property named Status would clash with a record named Status, because C# doesn't allow
        // a member to share its enclosing type's name.
        var status = new DbObjectInfo("main", "status", DbObjectKind.Table, [new ColumnInfo("status", "TEXT", false, false, false)], []);

        var record = RecordWriter.Write(status, "sqlite");

        Assert.Contains("// Column \"status\" isn't a C# name: select it AS StatusValue.", record);
        Assert.Contains("public string StatusValue { get; init; }", record);
    }

    /// <summary>
    /// MariaDB runs under the mysql provider, so its connection is named test_mariadb. Every other
    /// connection is test_ plus the provider, such as test_postgresql.
    /// </summary>
    private static string Name(string provider) => provider switch { "mysql" => "test_mariadb", _ => "test_" + provider };

    /// <summary>
    /// An empty value counts as unset and throws, just like a missing one.
    /// </summary>
    private static string ConnectionString(string provider) =>
        Environment.GetEnvironmentVariable(Env.Variable(Name(provider))) is { Length: > 0 } value ? value
            : throw new InvalidOperationException($"{Env.Variable(Name(provider))} isn't set: .ci/run starts the database servers and sets it.");

    /// <summary>The same small schema in each database, made anew.</summary>
    private static async Task Make(string provider, string connectionString)
    {
        // Each dialect spells an auto-incrementing primary key differently. Any provider that
        // isn't sqlite or postgresql gets the MySQL and MariaDB form.
        var identity = provider switch
        {
            "sqlite" => "integer primary key autoincrement",
            "postgresql" => "integer generated always as identity primary key",
            _ => "int auto_increment primary key",
        };
        await using var connection = DatabaseService.CreateConnection(provider, connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // The drops run view first, then customer, then region_code, because the view reads
        // customer and customer's foreign key references region_code. The creates run in the
        // reverse order. All statements go in one command text.
        command.CommandText = $"""
            drop view if exists customer_name;
            drop table if exists customer;
            drop table if exists region_code;
            create table region_code (country varchar(2) not null, code varchar(10) not null, name text, primary key (country, code));
            create table customer (id {identity}, name text not null, country varchar(2), code varchar(10),
                foreign key (country, code) references region_code (country, code));
            create view customer_name as select id, name from customer;
            """;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>Runs `runthat db ...` as the CLI does and returns its exit code and what it printed.</summary>
    private static async Task<(int Code, string Output)> Db(params string[] args)
    {
        // Console.Out is process-wide state. The finally block puts the original writer back even
        // when RunAsync throws.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // The callback passed to RunAsync throws with the message it receives, so any call to
            // it fails the test with that text.
            return (await DbCommands.RunAsync(args.ToList(), message => throw new InvalidOperationException(message)), output.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    /// <summary>Sets an environment variable and puts back its old value when disposed.</summary>
    private sealed class Env : IDisposable
    {
        private readonly string _name;
        private readonly string? _old;

        public Env(string name, string value)
        {
            _name = name;
            _old = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        /// <summary>
        /// This maps a connection name to its variable name, for example Sales to
        /// RUNTHAT_CONNECTION_SALES.
        /// </summary>
        public static string Variable(string connection) => RunThat.ScriptSupport.Connections.EnvironmentVariableFor(connection);

        /// <summary>
        /// When _old is null, setting the variable to null removes it, which restores the unset
        /// state.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable(_name, _old);
    }
}
