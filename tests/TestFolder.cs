namespace RunThat.Tests;

/// <summary>A temporary folder for one test's scripts, with its own runthat home; deleted afterwards.</summary>
public sealed class TestFolder : IDisposable
{
    public TestFolder()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "runthat-tests", Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(Home);
    }

    public string Path { get; }

    public string Home => System.IO.Path.Combine(Path, "home");

    public RunThat.Engine.Workspace Workspace => new(Home);

    /// <summary>Writes a file under the folder and returns its full path.</summary>
    public string Write(string name, string text)
    {
        string full = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    public RunThat.Engine.ScriptEngine Engine(TextWriter log) => new(log) { Workspace = Workspace };

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>Tests that set the process's environment variables (RUNTHAT_*) run in this collection, one at a time and apart from the rest.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;
