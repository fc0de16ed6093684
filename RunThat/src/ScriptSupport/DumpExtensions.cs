using System.Runtime.CompilerServices;

namespace RunThat.ScriptSupport;

/// <summary>
/// Print a value as a table the person running the script can read. The value is what comes
/// back, so the call fits at the end of a line.
/// </summary>
/// <remarks>
/// Besides the console, every call is also handed to the run's results channel, along with its
/// title, line and static type.
/// </remarks>
public static class DumpExtensions
{
    /// <summary>Print <paramref name="value"/> as a table and hand it back.</summary>
    /// <param name="value">Anything: a collection, a query result, or a single object.</param>
    /// <param name="title">An optional heading.</param>
    /// <param name="line">The call's line (filled in by the compiler).</param>
    public static T Dump<T>(this T value, string? title = null, [CallerLineNumber] int line = 0)
    {
        DumpTable table = Dumper.Read(value);
        Console.Out.Write(Dumper.Render(table, title));
        Console.Out.Flush();
        // Hand the same table the console printed to the results channel, so both show one read of
        // the value. Sequences are only enumerated once.
        ResultsChannel.WriteDump(table, title, line, typeof(T));
        // The caller gets back the same value it passed in, so Dump can sit at the end of an
        // expression.
        return value;
    }
}
