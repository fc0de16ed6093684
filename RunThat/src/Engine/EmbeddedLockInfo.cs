namespace RunThat.Engine;

/// <summary>
/// What is read back out of an embedded lock block: the source name and date the header names, the
/// source hash that lets a reader tell whether the lock still matches the script body, and the lock
/// JSON, re-indented as a lock file.
/// </summary>
public sealed record EmbeddedLockInfo(string SourceName, string ExportedOn, string SourceHash, string LockJson);
