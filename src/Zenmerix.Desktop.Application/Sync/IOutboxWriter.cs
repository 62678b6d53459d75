namespace Zenmerix.Desktop.Application.Sync;

/// <summary>
/// The ONLY way business code records an operation for sync.
/// Must be called inside a write scope so the operation commits in the same
/// transaction as the business rows.
/// </summary>
public interface IOutboxWriter
{
    /// <summary>
    /// Enqueues an operation; <paramref name="dependsOn"/> lists the ids of operations
    /// it depends on.
    /// </summary>
    Task<Guid> EnqueueAsync<TPayload>(
        string type,
        TPayload payload,
        IReadOnlyCollection<Guid>? dependsOn = null,
        CancellationToken ct = default)
        where TPayload : class;
}
