namespace RunThat.Engine;

/// <summary>Supplies the model for one discovered schema snapshot.</summary>
public interface ISchemaModelSource
{
    /// <summary>The table count limit for an automatically chosen candidate.</summary>
    public const int AutomaticTableLimit = 100;

    /// <summary>The model to merge into the snapshot and how fresh the catalog it came from was.</summary>
    (SnapshotConnection Model, string Freshness) Take(string connection, string? provider);
}
