using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Application.Sync;

/// <summary>
/// One entity's pull pipeline: Apply (upsert pulled changes) → Prune.
/// </summary>
public interface ISyncEntityHandler
{
    /// <summary>The entity name this handler owns.</summary>
    string Entity { get; }

    /// <summary>
    /// Runs before PruneAsync in each pull; both take the generation and a write scope.
    /// </summary>
    Task ApplyAsync(IReadOnlyList<EntityChange> changes, long generation, IWriteScope scope,
        CancellationToken ct);

    Task PruneAsync(long generation, IWriteScope scope, CancellationToken ct);
}
