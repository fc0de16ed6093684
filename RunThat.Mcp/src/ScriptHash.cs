using System.Security.Cryptography;

namespace RunThat.Mcp;

/// <summary>
/// The content hash read_script hands out and save_script and import_linq compare, so a change
/// never lands on a file that moved on since it was read: the SHA-256 of the file's bytes, as hex.
/// </summary>
public static class ScriptHash
{
    public static string Of(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static string OfFile(string path) => Of(File.ReadAllBytes(path));

    /// <summary>Whether the hash an agent passed is the file's, ignoring case and surrounding spaces.</summary>
    public static bool Matches(string? expected, string actual) =>
        string.Equals(expected?.Trim(), actual.Trim(), StringComparison.OrdinalIgnoreCase);
}
