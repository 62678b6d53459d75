/*
 * Mirrors a pull's category changes into local CategoryReplica rows via a ReplicaBatch over the
 * scope's database. ApplyAsync deletes or upserts each change with a usable id, stamping upserts
 * with the pull's generation and the scope's time; PruneAsync then removes rows whose generation
 * is below that one, so rows just stamped survive.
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
/// Mirrors pushed <c>category</c> changes into the local category replicas.
/// </summary>
internal sealed class CategorySyncHandler : ISyncEntityHandler
{
    private readonly ILogger<CategorySyncHandler> _log;

    public CategorySyncHandler(ILogger<CategorySyncHandler> log) => _log = log;

    public string Entity => "category";

    public async Task ApplyAsync(IReadOnlyList<EntityChange> changes, long generation, IWriteScope scope, CancellationToken ct)
    {
        var batch = new ReplicaBatch<CategoryReplica>(scope.Db);
        foreach (var c in changes)
        {
            // Non-numeric or non-positive ids, such as "abc" or "0", are logged and skipped.
            if (!long.TryParse(c.Id, out var id) || id <= 0)
            {
                _log.LogWarning("Skipping category change with invalid id {Id}", c.Id);
                continue;
            }

            // Only the exact op "delete" deletes; any other op falls through to an upsert.
            if (c.Op == "delete")
            {
                await batch.DeleteAsync(id, ct);
                continue;
            }

            var dto = SyncDto.TryRead<CategorySyncDto>(c, _log);
            if (dto is null) continue;

            var row = await batch.UpsertAsync(id, r => r.Id = id, ct);
            // A missing name becomes empty and surrounding whitespace is trimmed, so "  Tea " is
            // stored as "Tea".
            row.Name = dto.Name?.Trim() ?? string.Empty;
            row.SyncGeneration = generation;
            row.SyncedAtUtc = scope.UtcNow;
        }
    }

    public async Task PruneAsync(long generation, IWriteScope scope, CancellationToken ct)
    {
        var stale = await scope.Db.Set<CategoryReplica>().Where(r => r.SyncGeneration < generation).ToListAsync(ct);
        scope.Db.Set<CategoryReplica>().RemoveRange(stale);
    }
}
