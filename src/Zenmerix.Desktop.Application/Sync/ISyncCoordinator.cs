namespace Zenmerix.Desktop.Application.Sync;

/// <summary>
/// The sync coordinator: callers only request a sync; the coordinator
/// runs the cycles.
/// </summary>
public interface ISyncCoordinator
{
    SyncStatus Status { get; }

    /// <summary>
    /// Carries the new status, so handlers need not read Status again.
    /// </summary>
    event EventHandler<SyncStatus>? StatusChanged;

    /// <summary>Requests a sync cycle.</summary>
    void RequestSync();

    /// <summary>Manual, immediate attempt: runs one cycle now. Returns whether the
    /// cycle succeeded.</summary>
    Task<bool> SyncNowAsync(CancellationToken ct = default);
}
