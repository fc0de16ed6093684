/*
 * Id/version pair; as a record, two instances with equal strings compare equal.
 */
namespace RunThat.Engine;

public sealed record PackageRef(string Id, string Version);
