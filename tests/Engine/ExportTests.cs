/*
 * Exercises the engine's lock, check, export, unpack and publish steps on one small Humanizer
 * script whose output is "3 orders". Each test locks the script first. Check output is read line
 * by line by the step name before the colon. An exported copy has to run frozen with no lock file
 * beside it. Publish writes a runnable folder but refuses a non-empty folder it did not create.
 */
using RunThat.Engine;

namespace RunThat.Tests.Engine;

public class ExportTests
{
    private const string Script = """
        #:package Humanizer.Core@3.0.10
        using Humanizer;

        Console.WriteLine("order".ToQuantity(3));

        """;

    /// <summary>
    /// Splits the engine's log into its non-empty lines so each check step can be asserted by
    /// position.
    /// </summary>
    private static string[] Lines(StringWriter log) => log.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void Check_passes_a_locked_script_and_fails_at_the_lock_once_a_package_line_changes()
    {
        using var folder = new TestFolder();
        var script = folder.Write("report.cs", Script);
        folder.Engine(TextWriter.Null).Lock(script);
        var log = new StringWriter();

        Assert.Equal(0, folder.Engine(log).Check(script));
        // Keeping only the text before the first colon leaves the status and step name, such as
        // "ok   lock", so the detail after it doesn't matter.
        Assert.Equal(["ok   directives", "ok   lock", "ok   runtime", "ok   restore", "ok   compile"], Lines(log).Select(l => l.Split(':')[0]));

        // Swapping 3.0.10 for 2.14.1 makes the package line disagree with the lock written above,
        // so the second line becomes FAIL lock and no compile step is reported after it.
        File.WriteAllText(script, Script.Replace("3.0.10", "2.14.1"));
        log = new StringWriter();
        Assert.Equal(1, folder.Engine(log).Check(script));
        Assert.StartsWith("FAIL lock: report.cs's packages differ from its lock (Humanizer.Core@2.14.1", Lines(log)[1]);
        Assert.DoesNotContain(Lines(log), l => l.Contains("compile"));
    }

    [Fact]
    public void An_exported_copy_runs_frozen_elsewhere_fails_its_check_once_edited_and_unpacks_to_the_script_and_lock()
    {
        using var folder = new TestFolder();
        var script = folder.Write("report.cs", Script);
        var engine = folder.Engine(TextWriter.Null);
        engine.Lock(script);
        var lockJson = File.ReadAllText(ProjectGenerator.LockFilePathFor(script));

        var copy = engine.Export(script, Path.Combine(folder.Path, "elsewhere"));
        Assert.Equal(Path.Combine(folder.Path, "elsewhere", "report.cs"), copy);
        // No lock file sits beside the copy, yet the frozen run below must still succeed from the
        // copy alone.
        Assert.False(File.Exists(ProjectGenerator.LockFilePathFor(copy)));
        var output = new StringWriter();
        Assert.Equal(0, engine.Run(copy, [], frozen: true, output));
        Assert.Contains("3 orders", output.ToString());

        var edited = folder.Write("edited/report.cs", File.ReadAllText(copy).Replace("ToQuantity(3)", "ToQuantity(4)"));
        var log = new StringWriter();
        // Check is given the edited copy and the original script; the lock line and the source
        // line both report the change from ToQuantity(3) to ToQuantity(4).
        Assert.Equal(1, folder.Engine(log).Check(edited, script));
        Assert.StartsWith("FAIL lock: report.cs was changed after it was exported from report.cs", Lines(log)[1]);
        Assert.StartsWith("FAIL source: report.cs is out of date with report.cs", Lines(log)[2]);

        // Unpacking the copy must restore the original script text byte for byte and write a lock
        // equal to the one taken before export.
        engine.Unpack(copy, force: false);
        Assert.Equal(Script, File.ReadAllText(copy));
        Assert.True(EmbeddedLock.SameLock(lockJson, File.ReadAllText(ProjectGenerator.LockFilePathFor(copy))));
    }

    [Fact]
    public void Publish_gives_a_folder_whose_program_prints_what_the_script_does_and_leaves_a_foreign_folder_alone()
    {
        using var folder = new TestFolder();
        var script = folder.Write("report.cs", Script);
        var engine = folder.Engine(TextWriter.Null);
        engine.Lock(script);

        var published = engine.Publish(script, new PublishOptions(SelfContained: false));
        // Without an output folder, Publish writes to dist/report-<runtime identifier> under the
        // script's folder, and the published script.dll prints what the script does.
        Assert.Equal(Path.Combine(folder.Path, "dist", "report-" + System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier), published);
        Assert.Contains("3 orders", DotNetCli.Capture([Path.Combine(published, "script.dll")]).Output);

        var notes = folder.Write("mine/notes.txt", "not runthat's");
        // The folder holding notes.txt wasn't made by Publish, so publishing into it is refused
        // and the file is left in place.
        var refused = Assert.Throws<RunThatException>(() => engine.Publish(script, new PublishOptions(Path.GetDirectoryName(notes), SelfContained: false)));
        Assert.Contains("isn't empty and runthat didn't publish it", refused.Message);
        Assert.True(File.Exists(notes));
    }
}
