/*
 * ApplyAsync takes one pulled batch of customer changes with its generation number and upserts or
 * deletes replica rows through a ReplicaBatch on the caller's write scope. After a full pull,
 * PruneAsync is run with the same generation and removes every replica that no batch stamped.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Catalog.Sync;
using Zenmerix.Desktop.Modules.Customers.Persistence;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Desktop.Modules.Customers.Sync;

/// <summary>
/// Mirrors pulled <c>customer</c> changes into the local customer replicas.
/// </summary>
internal sealed class CustomerSyncHandler : ISyncEntityHandler
{
    private readonly ILogger<CustomerSyncHandler> _log;

    public CustomerSyncHandler(ILogger<CustomerSyncHandler> log) => _log = log;

    public string Entity => SyncEntities.Customer;

    public async Task ApplyAsync(IReadOnlyList<EntityChange> changes, long generation, IWriteScope scope, CancellationToken ct)
    {
        var batch = new ReplicaBatch<CustomerReplica>(scope.Db);
        foreach (var c in changes)
        {
            // An id that is not a positive whole number is logged and skipped, e.g. "abc", "0" or
            // "-5".
            if (!long.TryParse(c.Id, out var id) || id <= 0)
            {
                _log.LogWarning("Skipping customer change with invalid id {Id}", c.Id);
                continue;
            }

            // Deletes are handled before the payload is read, so a delete needs no DTO.
            if (c.Op == ChangeOps.Delete)
            {
                await batch.DeleteAsync(id, ct);
                continue;
            }

            // An unreadable payload is skipped. Any existing row then keeps its older generation,
            // so a PruneAsync for this generation would remove it.
            var dto = SyncDto.TryRead<CustomerSyncDto>(c, _log);
            if (dto is null) continue;

            // The initializer gives a new row its key. Apply never touches Id.
            var row = await batch.UpsertAsync(id, r => r.Id = id, ct);
            row.Apply(dto);
            // Rows not stamped with this generation are removed by PruneAsync.
            row.SyncGeneration = generation;
            row.SyncedAtUtc = scope.UtcNow;
        }
    }

    /// <summary>
    /// Deletes customers the latest full pull did not send; only valid after a full pull.
    /// </summary>
    public async Task PruneAsync(long generation, IWriteScope scope, CancellationToken ct)
    {
        // Example: after a full pull stamped generation 7, rows still at 5 or 6 are loaded and
        // removed, while rows at 7 stay.
        var stale = await scope.Db.Set<CustomerReplica>().Where(r => r.SyncGeneration < generation).ToListAsync(ct);
        scope.Db.Set<CustomerReplica>().RemoveRange(stale);
    }
}
