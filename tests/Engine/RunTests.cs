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

        int code = folder.Engine(new StringWriter()).Run(script, ["world", "7"], frozen: false, output);

        Assert.Equal(7, code);
        Assert.Contains("hello world", output.ToString());
        Assert.Contains("ada", output.ToString());
        Assert.Contains("people", output.ToString());
    }
}
