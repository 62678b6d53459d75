using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Application.Sync;

/// <summary>
/// Per-operation-type result handling. Both callbacks receive the
/// write scope of the outbox update and must be idempotent.
/// </summary>
public interface IOutboxResultHandler
{
    /// <summary>
    /// Selects which operations this handler receives; match it exactly to the enqueued type
    /// string.
    /// </summary>
    string OperationType { get; }

    /// <summary>
    /// Runs inside the outbox update's scope, so writes here commit with the state change.
    /// </summary>
    Task OnAcknowledgedAsync(OutboxOperationInfo operation, OperationResult result,
        IWriteScope scope, CancellationToken ct);

    Task OnRejectedAsync(OutboxOperationInfo operation, OperationResult result,
        IWriteScope scope, CancellationToken ct);
}
