namespace RunThat.Engine;

/// <summary>One saved connection, for display: the name and the provider it was saved under (normalised).</summary>
public sealed record ConnectionInfo(string Name, string Provider);

/// <summary>
/// A NuGet package containing an ADO.NET driver, and the type name of its connection.
/// </summary>
public sealed record DatabaseDriver(string PackageId, string ConnectionType);
