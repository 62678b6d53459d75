namespace Zenmerix.Desktop.Application.Sync;

/// <summary>
/// Read side of the outbox for the operations-queue dialog.
/// </summary>
public interface IOutboxReader
{
    /// <summary>Operations by state (null = all), for the queue dialog.</summary>
    Task<IReadOnlyList<OutboxEntry>> ListAsync(OutboxState? state, int take,
        CancellationToken ct = default);
}
