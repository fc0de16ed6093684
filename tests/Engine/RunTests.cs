/*
 * Runs small scripts through the engine and checks what comes back. That covers the exit code,
 * printed and dumped output, a saved SQLite connection reached through Db, and the lock written by
 * an unfrozen run. It also covers how refusals, build errors, directive errors and timeouts
 * surface as exceptions. A second class checks the NDJSON results file a run writes when
 * RUNTHAT_RESULTS_FILE is set.
 */
using Microsoft.Data.Sqlite;
using RunThat.Engine;

namespace RunThat.Tests.Engine;

public class RunTests
{
    [Fact]
    public void A_script_prints_dumps_and_returns_its_exit_code_from_its_args()
    {
        using var folder = new TestFolder();
        var script = folder.Write("hello.cs", """
            Console.WriteLine("hello " + args[0]);
            new[] { new { Name = "ada", Age = 36 } }.Dump("people");
            return int.Parse(args[1]);
            """);
        var output = new StringWriter();

        // The script's return value becomes the exit code: args[1] is "7", so the run returns 7.
        int code = folder.Engine(new StringWriter()).Run(script, ["world", "7"], frozen: false, output);

        Assert.Equal(7, code);
        Assert.Contains("hello world", output.ToString());
        Assert.Contains("ada", output.ToString());
        // Dump with a title writes both the title and the anonymous object's values to the run's
        // output.
        Assert.Contains("people", output.ToString());
    }

    [Fact]
    public void A_run_with_a_saved_sqlite_connection_opens_it_through_Db_and_writes_the_lock()
    {
        using var folder = new TestFolder();
        var database = Path.Combine(folder.Path, "sales.db");
        using (var connection = new SqliteConnection("Data Source=" + database))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE orders (id INTEGER PRIMARY KEY, total REAL); INSERT INTO orders (total) VALUES (12.5), (7.5);";
            command.ExecuteNonQuery();
        }
        // Clearing the pools closes the setup connection pooled above, so it no longer holds the
        // database file open.
        SqliteConnection.ClearAllPools();
        var engine = folder.Engine(new StringWriter());
        // The connection is saved by name with a provider and a connection string; the script's
        // #:connection Sales refers to it, and Db.Sales opens it.
        engine.Connections.Add("Sales", "sqlite", "Data Source=" + database);
        var script = folder.Write("orders.cs", """
            #:package Microsoft.Data.Sqlite@10.0.15
            #:connection Sales
            using var connection = await Db.Sales.OpenAsync();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT SUM(total) FROM orders";
            Console.WriteLine("total " + command.ExecuteScalar());
            """);
        var output = new StringWriter();

        int code = engine.Run(script, [], frozen: false, output);

        Assert.True(code == 0, output.ToString());
        // SUM over 12.5 and 7.5 gives 20.
        Assert.Contains("total 20", output.ToString());
        Assert.Contains("Microsoft.Data.Sqlite", File.ReadAllText(Path.Combine(folder.Path, "orders.lock.json")));
        // MaskConnections must hide the database path from text that quotes the saved connection
        // string.
        Assert.DoesNotContain(database, engine.MaskConnections(script, "opened Data Source=" + database));
    }

    [Fact]
    public void A_frozen_run_is_refused_without_a_lock()
    {
        using var folder = new TestFolder();
        var script = folder.Write("unlocked.cs", "Console.WriteLine(1);");

        // A frozen run needs a lock that already exists; with none, the run is refused.
        var error = Assert.Throws<RunThatException>(() => folder.Engine(new StringWriter()).Run(script, [], frozen: true, new StringWriter()));

        Assert.Contains("lock it first", error.Message);
    }

    [Fact]
    public void A_build_error_is_reported_on_the_scripts_own_line()
    {
        using var folder = new TestFolder();
        var script = folder.Write("broken.cs", """
            #:property LangVersion=latest
            Console.WriteLine("fine");
            Console.WriteLine(notDeclared);
            """);

        var error = Assert.Throws<RunThatException>(() => folder.Engine(new StringWriter()).Run(script, [], frozen: false, new StringWriter()));

        Assert.Contains("broken.cs(3,", error.Message);
        Assert.Contains("notDeclared", error.Message);
    }

    [Fact]
    public void A_directive_error_refuses_the_run_with_its_line()
    {
        using var folder = new TestFolder();
        var script = folder.Write("bad.cs", "\n#:frobnicate now\nConsole.WriteLine(1);");

        var error = Assert.Throws<RunThatException>(() => folder.Engine(new StringWriter()).Run(script, [], frozen: false, new StringWriter()));

        Assert.StartsWith("bad.cs(2): ", error.Message);
    }

    [Fact]
    public void A_capped_run_is_stopped_by_its_timeout_with_the_output_so_far()
    {
        using var folder = new TestFolder();
        var script = folder.Write("slow.cs", """
            Console.WriteLine("started");
            Thread.Sleep(TimeSpan.FromMinutes(5));
            """);

        // The script sleeps for five minutes, so only the three-second limit can end it; the
        // exception carries whatever was printed before then.
        var error = Assert.Throws<RunThatTimeoutException>(() => folder.Engine(new StringWriter())
            .Run(script, [], frozen: false, new StringWriter(), new RunLimits(TimeSpan.FromSeconds(3), 10_000)));

        Assert.Contains("started", error.PartialOutput);
    }
}

/// <summary>
/// Shares the Environment collection so no other test in it runs while the variable is set.
/// </summary>
[Collection("Environment")]
public class ResultsChannelTests
{
    [Fact]
    public void A_run_with_RUNTHAT_RESULTS_FILE_set_writes_the_start_and_dump_events()
    {
        using var folder = new TestFolder();
        var results = Path.Combine(folder.Path, "results.ndjson");
        // Generic dictionaries, string-keyed or not, and a type nested in a generic one dump too.
        var script = folder.Write("dumps.cs", """
            new[] { 1, 2, 3 }.Dump("numbers");
            var byId = new Dictionary<int, string> { [7] = "seven" }.Dump("by id");
            new Dictionary<string, int> { ["eight"] = 8 }.Dump("by name");
            byId.Keys.Dump("ids");
            """);
        // The variable is set for the whole process and cleared in finally, so later runs don't
        // write a results file.
        Environment.SetEnvironmentVariable("RUNTHAT_RESULTS_FILE", results);
        try
        {
            Assert.Equal(0, folder.Engine(new StringWriter()).Run(script, [], frozen: false, new StringWriter()));
        }
        finally
        {
            Environment.SetEnvironmentVariable("RUNTHAT_RESULTS_FILE", null);
        }

        var events = File.ReadAllLines(results).Select(l => System.Text.Json.JsonDocument.Parse(l).RootElement.GetProperty("type").GetString()).ToList();
        // One start event comes first, then one dump event per Dump call, four in all.
        Assert.Equal(["start", "dump", "dump", "dump", "dump"], events);
    }
}
