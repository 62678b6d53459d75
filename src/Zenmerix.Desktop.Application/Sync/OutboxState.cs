namespace Zenmerix.Desktop.Application.Sync;

/// <summary>Lifecycle of an outbox row.</summary>
public enum OutboxState
{
    /// <summary>Queued, waiting to be sent.</summary>
    Pending = 0,

    /// <summary>The server accepted it.</summary>
    Acknowledged = 1,

    /// <summary>The server rejected the operation.</summary>
    Rejected = 2,
}
