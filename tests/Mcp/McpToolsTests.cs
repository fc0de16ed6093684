/*
 * Tests the MCP tools over a temporary scripts folder. Tools builds the read and change tool
 * classes around one shared ToolRunner, so every call from either class lands in the same log. The
 * tests list, read, save and run scripts through those objects and check the text each result
 * carries. McpRunToolsTests sets a process environment variable, so it joins the serial
 * Environment collection.
 */
using System.Text.RegularExpressions;
using ModelContextProtocol.Protocol;
using RunThat.Mcp;

namespace RunThat.Tests.Mcp;

public class McpToolsTests
{
    /// <summary>The two tool classes over one runner, as RunThatMcpServer registers them.</summary>
    internal static (ReadTools Read, ChangeTools Change, ToolRunner Runner) Tools(TestFolder folder)
    {
        // The runner gets one script folder, the test folder's "scripts" subfolder, and a
        // workspace under the test folder's own home.
        var runner = new ToolRunner(new McpSettings { Folders = [Path.Combine(folder.Path, "scripts")], Workspace = folder.Workspace });
        return (new ReadTools(runner), new ChangeTools(runner), runner);
    }

    /// <summary>
    /// Joins the text of every TextContentBlock with no separator and drops other content kinds.
    /// </summary>
    internal static string Text(CallToolResult result) => string.Concat(result.Content.OfType<TextContentBlock>().Select(c => c.Text));

    [Fact]
    public async Task Scripts_are_listed_read_and_saved_with_their_hash_and_each_call_is_logged()
    {
        using var folder = new TestFolder();
        folder.Write("scripts/report.cs", "Console.WriteLine(1);");
        folder.Write("scripts/bin/built.cs", "");
        folder.Write("scripts/dist/report.cs", "");
        var (read, change, runner) = Tools(folder);

        var listed = Text(await read.ListScripts(default));
        // Takes the lowercase hex digits after "hash: " in the read output.
        var hash = Regex.Match(Text(await read.ReadScript("report.cs", default)), "hash: ([0-9a-f]+)").Groups[1].Value;
        // This save passes an upper-cased hash with a trailing space and must still succeed, so
        // the hash check ignores case and surrounding whitespace.
        var saved = await change.SaveScript("report.cs", "Console.WriteLine(2);", hash.ToUpperInvariant() + " ");
        var stale = await change.SaveScript("report.cs", "Console.WriteLine(3);", hash);
        var outside = await read.ReadScript("../elsewhere.cs", default);

        Assert.Contains("report.cs", listed);
        Assert.DoesNotContain("built.cs", listed);
        Assert.DoesNotContain("dist", listed);
        Assert.False(saved.IsError, Text(saved));
        Assert.True(stale.IsError);
        Assert.Contains("changed since you read it", Text(stale));
        Assert.True(outside.IsError);
        Assert.Contains("outside the folders", Text(outside));
        // The file holds only the first save's text, so the rejected save wrote nothing.
        Assert.Equal("Console.WriteLine(2);", File.ReadAllText(Path.Combine(folder.Path, "scripts", "report.cs")));
        var log = File.ReadAllLines(runner.Settings.LogPath);
        Assert.Equal(5, log.Length);
        Assert.EndsWith("error", log[4].Split('\t')[3]);
    }

    [Fact]
    public async Task A_script_listed_from_the_second_folder_is_read_by_the_path_listed()
    {
        using var folder = new TestFolder();
        folder.Write("scripts/report.cs", "");
        folder.Write("other/outside.cs", "Console.WriteLine(\"outside\");");
        var runner = new ToolRunner(new McpSettings { Folders = [Path.Combine(folder.Path, "scripts"), Path.Combine(folder.Path, "other")], Workspace = folder.Workspace });
        var read = new ReadTools(runner);

        var line = Text(await read.ListScripts(default)).Split('\n').Single(l => l.Contains("outside.cs"));
        // Uses the listed path, taken from character 2 up to " · ", to show that a listed entry
        // can be read back as-is.
        var listed = Text(await read.ReadScript(line[2..line.IndexOf(" · ")], default));

        Assert.Contains("Console.WriteLine(\"outside\");", listed);
    }
}

/// <summary>
/// This class sets RUNTHAT_DEBUGGER, so it runs in the Environment collection and never in parallel
/// with it.
/// </summary>
[Collection("Environment")]
public class McpRunToolsTests
{
    [Fact]
    public async Task A_locked_script_runs_with_its_exit_code_and_output_and_the_connection_string_masked()
    {
        using var folder = new TestFolder();
        folder.Write("scripts/secret.cs", """
            #:connection Vault
            Console.WriteLine("using " + Connections.Get("Vault"));
            return 3;
            """);
        var (_, change, runner) = McpToolsTests.Tools(folder);
        // Adds the Vault connection through the runner's engine and discards that engine's log.
        runner.Engine(TextWriter.Null).Connections.Add("Vault", "sqlite", "Data Source=/srv/vault-file.db");

        // Running before the script is locked fails, while running it after LockScript succeeds.
        var unlocked = await change.RunScript("secret.cs");
        var locked = await change.LockScript("secret.cs");
        var run = await change.RunScript("secret.cs");

        Assert.True(unlocked.IsError);
        Assert.False(locked.IsError, McpToolsTests.Text(locked));
        Assert.False(run.IsError, McpToolsTests.Text(run));
        Assert.Contains("Exit code: 3", McpToolsTests.Text(run));
        Assert.Contains("using [redacted]", McpToolsTests.Text(run));
        Assert.DoesNotContain("vault-file", McpToolsTests.Text(run));

        // The previous value is kept so the finally block can restore it for later tests.
        var before = Environment.GetEnvironmentVariable("RUNTHAT_DEBUGGER");
        Environment.SetEnvironmentVariable("RUNTHAT_DEBUGGER", RunThat.Tests.Engine.DebugTests.StandIn());
        try
        {
            var debug = await change.DebugScript("secret.cs", [2]);
            Assert.False(debug.IsError, McpToolsTests.Text(debug));
            using var report = System.Text.Json.JsonDocument.Parse(McpToolsTests.Text(debug));
            Assert.Equal(3, report.RootElement.GetProperty("exitCode").GetInt32());
            Assert.Contains("using [redacted]", report.RootElement.GetProperty("output").GetString());
            Assert.False(report.RootElement.GetProperty("breakpoints")[0].GetProperty("verified").GetBoolean());
        }
        finally
        {
            Environment.SetEnvironmentVariable("RUNTHAT_DEBUGGER", before);
        }
    }
}
