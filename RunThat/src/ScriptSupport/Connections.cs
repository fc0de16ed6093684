namespace RunThat.ScriptSupport;

/// <summary>
/// A connection a run can use, found in an environment variable:
/// <c>RUNTHAT_CONNECTION_&lt;NAME&gt;</c>. A script reads <c>Connections.Get(...)</c> rather
/// than the database's credentials.
/// </summary>
public static class Connections
{
    /// <summary>The connection string for <paramref name="name"/>.</summary>
    /// <exception cref="InvalidOperationException">The connection isn't available to this run.</exception>
    public static string Get(string name)
    {
        string variable = EnvironmentVariableFor(name);
        string? value = Environment.GetEnvironmentVariable(variable);
        // An empty variable counts as missing, the same as an unset one, so a blank value never
        // reaches a provider.
        if (!string.IsNullOrEmpty(value)) return value;
        throw new InvalidOperationException(
            $"Connection '{name}' isn't available. Declare it at the top of the script with `#:connection {name}`, "
            + $"add it on this machine with `runthat connection add {name}`, or set the {variable} environment variable.");
    }

    /// <summary>The variable a connection travels in: <c>RUNTHAT_CONNECTION_</c>, then <paramref name="name"/> upcased with non-alphanumerics as underscores — <c>main-db</c> becomes <c>RUNTHAT_CONNECTION_MAIN_DB</c>.</summary>
    public static string EnvironmentVariableFor(string name)
    {
        var upper = new System.Text.StringBuilder("RUNTHAT_CONNECTION_");
        // Only ASCII letters and digits are kept; every other character, accented letters
        // included, becomes '_'. Distinct names such as "main-db" and "main.db" therefore share
        // one variable.
        foreach (char c in name) upper.Append(char.IsAsciiLetterOrDigit(c) ? char.ToUpperInvariant(c) : '_');
        return upper.ToString();
    }
}
