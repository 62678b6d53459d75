namespace Zenmerix.Desktop.Application.Persistence;

/// <summary>
/// Base for local replica rows of server-owned reference data. These tables are
/// a read-through cache of the server: they are opaque to the POS apply engine,
/// which replaces their columns wholesale under remote authority. User code
/// treats replica rows as read-only.
/// </summary>
public abstract class ReplicaRow
{
    /// <summary>Server change-feed generation; 0 until the row has synced.</summary>
    public long SyncGeneration { get; set; }

    /// <summary>
    /// Replaced wholesale by the apply engine like every column here; holds DateTime.MinValue until
    /// first assigned.
    /// </summary>
    public DateTime SyncedAtUtc { get; set; }
}
