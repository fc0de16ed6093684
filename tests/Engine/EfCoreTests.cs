/*
 * Builds a two-table SQLite database, then runs a script that reads it through an EF Core
 * connection, checking both the query results and where the model comes from. An unfrozen run
 * reads the model from the database catalog, logs that, and writes a schema snapshot beside the
 * script. Once that snapshot is deleted, a frozen run must refuse, and its message must say how to
 * take a model again.
 */
using Microsoft.Data.Sqlite;
using RunThat.Engine;

namespace RunThat.Tests.Engine;

public class EfCoreTests
{
    [Fact]
    public void An_efcore_connection_takes_its_model_on_a_run_and_a_frozen_run_without_one_says_how_to_take_it()
    {
        using var folder = new TestFolder();
        string database = System.IO.Path.Combine(folder.Path, "sales.db");
        // Pooling is off, so disposing this setup connection releases the database file instead of
        // parking it in a pool.
        using (var connection = new SqliteConnection($"Data Source={database};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT NOT NULL);
                CREATE TABLE orders (id INTEGER PRIMARY KEY, customer_id INTEGER NOT NULL REFERENCES customers(id), total INTEGER NOT NULL);
                INSERT INTO customers VALUES (1, 'ada'), (2, 'bob');
                INSERT INTO orders VALUES (10, 1, 5), (11, 2, 7), (12, 1, 9);
                """;
            command.ExecuteNonQuery();
        }
        var log = new StringWriter();
        // The engine gets a model source over the workspace and writes to its own log, which is
        // where the catalog message is checked below.
        var engine = new ScriptEngine(log) { Workspace = folder.Workspace, ModelSource = new RunThat.Database.CachedSchemaModelSource(folder.Workspace) };
        // The connection is saved under the name Sales; the script's #:connection line names it
        // with the efcore option and reaches it as Db.Sales.
        engine.Connections.Add("Sales", "sqlite", $"Data Source={database}");
        var script = folder.Write("sales.cs", """
            #:package Microsoft.EntityFrameworkCore.Sqlite@10.0.15
            #:connection Sales sqlite efcore
            using Microsoft.EntityFrameworkCore;

            await using var db = Db.Sales.CreateContext();
            foreach (var order in await db.Orders.Include(o => o.Customer).OrderBy(o => o.Id).ToListAsync())
                Console.WriteLine($"order {order.Id} {order.Customer.Name} {order.Total}");
            var totals = await Db.Sales.SelectAsync(new[] { "bob", "ada" }, (c, name) => c.Customers.Where(x => x.Name == name).SelectMany(x => x.Orders).SumAsync(o => o.Total));
            Console.WriteLine("totals " + string.Join(",", totals));
            """);
        var output = new StringWriter();

        int code = engine.Run(script, [], frozen: false, output);

        Assert.True(code == 0, output.ToString());
        Assert.Contains("order 10 ada 5", output.ToString());
        Assert.Contains("order 11 bob 7", output.ToString());
        // Totals follow the order of the names passed in: bob has order 11 for 7, and ada has
        // orders 10 and 12 for 5 + 9 = 14, hence "totals 7,14".
        Assert.Contains("totals 7,14", output.ToString());
        Assert.Contains("Took the model of 'Sales' from the database's catalog", log.ToString());
        Assert.True(File.Exists(SchemaSnapshot.PathFor(script)));

        // Without the snapshot a frozen run has no model to use, and the test expects it to throw
        // rather than read the catalog.
        File.Delete(SchemaSnapshot.PathFor(script));
        var refused = Assert.Throws<RunThatException>(() => engine.Run(script, [], frozen: true, output));
        Assert.Contains("sales.schema.json has no model for it yet", refused.Message);
        Assert.Contains("`runthat lock sales.cs` or a run that isn't --frozen takes one", refused.Message);
    }
}
