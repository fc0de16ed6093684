namespace RunThat.Engine;

/// <summary>A script's generated project: where it is, what it builds, the lock file NuGet writes, and the target framework chosen with why.</summary>
public sealed record GeneratedProject(
    string ProjectDirectory,
    string ProjectPath,
    string AssemblyPath,
    string LockFilePath,
    string TargetFramework,
    TargetFrameworkSource TargetFrameworkSource);
