/*
 * Mirrors a pull's item changes into local ItemReplica rows via a ReplicaBatch over the scope's
 * database. ApplyAsync deletes or upserts each change with a positive numeric id;
 * ItemReplica.Apply copies the payload, and the row is stamped with the pull's generation and the
 * scope's time, which PruneAsync compares against to drop rows below that generation.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Catalog.Persistence;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Desktop.Modules.Catalog.Sync;

/// <summary>
/// Mirrors pushed <c>item</c> changes into the local item replicas.
/// </summary>
internal sealed class ItemSyncHandler : ISyncEntityHandler
{
    private readonly ILogger<ItemSyncHandler> _log;

    public ItemSyncHandler(ILogger<ItemSyncHandler> log) => _log = log;

    public string Entity => "item";

    public async Task ApplyAsync(IReadOnlyList<EntityChange> changes, long generation, IWriteScope scope, CancellationToken ct)
    {
        var batch = new ReplicaBatch<ItemReplica>(scope.Db);
        foreach (var c in changes)
        {
            if (!long.TryParse(c.Id, out var id) || id <= 0)
            {
                _log.LogWarning("Skipping item change with invalid id {Id}", c.Id);
                continue;
            }

            // Deletes need no payload, so they are handled before the data is read.
            if (c.Op == "delete")
            {
                await batch.DeleteAsync(id, ct);
                continue;
            }

            var dto = SyncDto.TryRead<ItemSyncDto>(c, _log);
            // Upserts with empty or malformed data are logged by SyncDto.TryRead and skipped, so
            // an existing row keeps its old generation and a prune for this generation removes it.
            if (dto is null) continue;

            var row = await batch.UpsertAsync(id, r => r.Id = id, ct);
            row.Apply(dto);
            row.SyncGeneration = generation;
            row.SyncedAtUtc = scope.UtcNow;
        }
    }

    public async Task PruneAsync(long generation, IWriteScope scope, CancellationToken ct)
    {
        // Roll-off of anything this pull did not send.
        var stale = await scope.Db.Set<ItemReplica>().Where(r => r.SyncGeneration < generation).ToListAsync(ct);
        scope.Db.Set<ItemReplica>().RemoveRange(stale);
    }
}
