namespace RunThat.Engine;

/// <summary>Supplies the model for one discovered schema snapshot.</summary>
public interface ISchemaModelSource
{
    /// <summary>The table count limit for an automatically chosen candidate.</summary>
    public const int AutomaticTableLimit = 100;

    /// <summary>The snapshot to merge and the provider it persists to.</summary>
    (SnapshotConnection Connection, string Provider) Take(string connection, string provider);
}
