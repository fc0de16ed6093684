/*
 * Imports .linq queries into C# scripts and runs the results. The tests cover the query kinds the
 * engine accepts and refuses, how package versions are chosen, where the script is written, and
 * what a failed lock leaves behind. Imports write into the test folder and lock the new script
 * unless Lock is false. Each script is then run unfrozen and its printed output is checked.
 */
using RunThat.Engine;

namespace RunThat.Tests.Engine;

public class ImportTests
{
    [Fact]
    public void A_statements_query_becomes_a_locked_script_that_runs_with_warnings_for_what_it_cant_carry()
    {
        using var folder = new TestFolder();
        var query = folder.Write("report.linq", """
            <Query Kind="Statements">
              <NuGetReference Version="3.0.10">Humanizer.Core</NuGetReference>
              <Namespace>Humanizer</Namespace>
              <Reference>&lt;RuntimeDirectory&gt;\System.Net.Http.dll</Reference>
              <Connection>
                <Server>.\SQLEXPRESS</Server>
                <Database>Northwind</Database>
              </Connection>
            </Query>

            "ImportedQueriesRun".Humanize().Dump();
            """);
        var log = new StringWriter();
        var engine = folder.Engine(log);

        // With default options the script goes beside the query as report.cs and is locked; the
        // runtime-directory reference and the SQL Server connection can't become packages, so each
        // turns into a warning.
        var result = engine.Import(query, new ImportOptions());

        Assert.Equal(Path.Combine(folder.Path, "report.cs"), result.ScriptPath);
        Assert.Equal([new PackageRef("Humanizer.Core", "3.0.10")], result.Packages);
        Assert.True(result.Locked, result.LockError);
        Assert.True(File.Exists(ProjectGenerator.LockFilePathFor(result.ScriptPath)));
        // There are exactly two warnings: one names System.Net.Http.dll, and the other proposes a
        // #:connection line for the Northwind database, which also appears in the log.
        Assert.Equal(2, result.Warnings.Count);
        Assert.Contains(result.Warnings, w => w.Contains("System.Net.Http.dll"));
        Assert.Contains(result.Warnings, w => w.Contains("#:connection Northwind sqlserver"));
        Assert.Contains("#:connection Northwind sqlserver", log.ToString());

        var output = new StringWriter();
        Assert.Equal(0, engine.Run(result.ScriptPath, [], frozen: false, output));
        // Humanize turns "ImportedQueriesRun" into "Imported queries run", so the output shows
        // that the Humanizer namespace import and the Dump call were carried over.
        Assert.Contains("Imported queries run", output.ToString());
    }

    [Fact]
    public void An_expression_dumps_its_value_and_a_program_runs_its_main()
    {
        using var folder = new TestFolder();
        var expression = folder.Write("sum.linq", """
            <Query Kind="Expression" />

            Enumerable.Range(1, 3).Sum() * 7 // the last line ends in a comment
            """);
        var program = folder.Write("greet.linq", """
            <Query Kind="Program" />

            async Task Main()
            {
                await Task.Yield();
                Greet(new Person("ada")).Dump();
            }

            string Greet(Person person) => "hello " + person.Name;

            record Person(string Name);
            """);
        var engine = folder.Engine(new StringWriter());
        Directory.CreateDirectory(Path.Combine(folder.Path, "out"));

        // An existing folder given as Output puts sum.cs inside it, while a path ending in
        // hello.cs is taken as the script's own path.
        var sum = engine.Import(expression, new ImportOptions(Output: Path.Combine(folder.Path, "out"), Lock: false));
        var greet = engine.Import(program, new ImportOptions(Output: Path.Combine(folder.Path, "scripts", "hello.cs"), Lock: false));

        Assert.Equal(Path.Combine(folder.Path, "out", "sum.cs"), sum.ScriptPath);
        Assert.False(sum.Locked);
        var output = new StringWriter();
        Assert.Equal(0, engine.Run(sum.ScriptPath, [], frozen: false, output));
        // The expression's value is dumped: Range(1, 3).Sum() is 6, times 7 is 42, and the
        // trailing comment on that line must not swallow it.
        Assert.Contains("42", output.ToString());
        output = new StringWriter();
        Assert.Equal(0, engine.Run(greet.ScriptPath, [], frozen: false, output));
        // The Program kind keeps its async Main, helper method and record, and Main is what runs.
        Assert.Contains("hello ada", output.ToString());
    }

    [Fact]
    public void An_unpinned_package_takes_a_pin_or_the_highest_local_release_and_fails_without_either()
    {
        using var folder = new TestFolder();
        var query = folder.Write("q.linq", """
            <Query Kind="Statements">
              <NuGetReference>Humanizer.Core</NuGetReference>
            </Query>

            1.Dump();
            """);
        // empty is a package folder with nothing in it; local holds humanizer.core at 2.14.1,
        // 3.0.1 and 3.1.0-beta.1, as bare version folders only.
        var empty = Directory.CreateDirectory(Path.Combine(folder.Path, "empty")).FullName;
        var local = Path.Combine(folder.Path, "packages");
        foreach (var version in new[] { "2.14.1", "3.0.1", "3.1.0-beta.1" })
        {
            Directory.CreateDirectory(Path.Combine(local, "humanizer.core", version));
        }
        var engine = folder.Engine(new StringWriter());

        // The query gives no version, there is no pin, and nothing is found locally, so the import
        // fails naming the package and --pin and writes no q.cs.
        var error = Assert.Throws<RunThatException>(() => engine.Import(query, new ImportOptions(Lock: false, PackageFolders: [empty])));
        Assert.Contains("Humanizer.Core", error.Message);
        Assert.Contains("--pin", error.Message);
        Assert.False(File.Exists(Path.ChangeExtension(query, ".cs")));

        var pinned = engine.Import(query, new ImportOptions(Pins: [new PackageRef("humanizer.core", "3.0.10")], Lock: false, PackageFolders: [empty]));
        Assert.Contains("#:package Humanizer.Core@3.0.10", File.ReadAllText(pinned.ScriptPath));

        // q.cs now exists from the pinned import, so a second import without Force is refused.
        Assert.Contains("already exists", Assert.Throws<RunThatException>(() => engine.Import(query, new ImportOptions(Lock: false, PackageFolders: [local]))).Message);
        var found = engine.Import(query, new ImportOptions(Force: true, Lock: false, PackageFolders: [local]));
        // Of 2.14.1, 3.0.1 and 3.1.0-beta.1 the highest release is 3.0.1; the beta is passed over.
        Assert.Equal([new PackageRef("Humanizer.Core", "3.0.1")], found.Packages);
    }

    [Fact]
    public void A_kind_runthat_cant_run_is_refused_and_a_failed_lock_leaves_the_script_written()
    {
        using var folder = new TestFolder();
        var engine = folder.Engine(new StringWriter());
        var vb = folder.Write("vb.linq", "<Query Kind=\"VBStatements\" />\n\nConsole.WriteLine(1)\n");
        var unserved = folder.Write("unserved.linq", """
            <Query Kind="Statements">
              <NuGetReference Version="[0.0.1]">Humanizer.Core</NuGetReference>
            </Query>

            1.Dump();
            """);

        // VBStatements isn't a kind the engine runs, so the import throws naming it and writes no
        // vb.cs.
        Assert.Contains("VBStatements", Assert.Throws<RunThatException>(() => engine.Import(vb, new ImportOptions())).Message);
        Assert.False(File.Exists(Path.ChangeExtension(vb, ".cs")));

        // The exact range [0.0.1] isn't expected to lock; the import still returns, with Locked
        // false and a LockError, and the script stays on disk.
        var result = engine.Import(unserved, new ImportOptions());
        Assert.False(result.Locked);
        Assert.NotNull(result.LockError);
        Assert.True(File.Exists(result.ScriptPath));
    }
}
