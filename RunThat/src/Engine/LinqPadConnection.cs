namespace RunThat.Engine;

/// <summary>
/// The database a LINQPad query ran against, as recorded in the .linq file.
/// </summary>
/// <param name="Name">The display name LINQPad gave the connection.</param>
/// <param name="Provider">The connection's driver.</param>
/// <param name="Server">The server name.</param>
/// <param name="Database">The database name.</param>
public sealed record LinqPadConnection(string Name, string Provider, string Server, string Database);
