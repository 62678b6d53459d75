using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Infrastructure.Sync;

internal sealed partial class SyncCoordinator
{
    /// <summary>
    /// Pulls pages from the stored cursor until the server has no more. Each page is applied by
    /// the entity handlers in one write that also stores the next cursor and the generation. The
    /// generation is this till's own counter: raised when a snapshot starts (an empty cursor, or a
    /// page saying so), stamped by the handlers, and after the snapshot's last page every handler
    /// prunes the rows older than it. Null when the pull went through.
    /// </summary>
    private async Task<Error?> PullAsync(CancellationToken ct)
    {
        var (cursor, generation) = await _db.ReadAsync(async db => (
            await db.GetSettingAsync<string>(SettingKeys.PullCursor, ct),
            await db.GetSettingAsync<long>(SettingKeys.PullGeneration, ct)), ct);
        while (true)
        {
            var snapshot = string.IsNullOrEmpty(cursor);
            var pulled = await _api.PullAsync(cursor, snapshot ? generation + 1 : generation, SyncProtocol.DefaultPullTake, ct);
            if (!pulled.IsSuccess) return pulled.Error;
            var page = pulled.Value;
            if (snapshot || page.SnapshotStarted) generation++;

            var pageGeneration = generation;
            await _db.WriteAsync(async scope =>
            {
                foreach (var changes in page.Changes.GroupBy(c => c.Entity, StringComparer.Ordinal))
                {
                    var handlers = _entityHandlers.Where(h => h.Entity == changes.Key).ToList();
                    if (handlers.Count == 0) _log.LogWarning("No handler for pulled entity {Entity}; {Count} changes skipped", changes.Key, changes.Count());
                    foreach (var handler in handlers) await handler.ApplyAsync([.. changes], pageGeneration, scope, ct);
                }

                if (page.SnapshotComplete)
                {
                    // Pruning queries the stored generations, so this page's stamps are saved first.
                    await scope.Db.SaveChangesAsync(ct);
                    foreach (var handler in _entityHandlers) await handler.PruneAsync(pageGeneration, scope, ct);
                }

                await scope.SetSettingAsync(SettingKeys.PullCursor, page.NextCursor, ct);
                await scope.SetSettingAsync(SettingKeys.PullGeneration, pageGeneration, ct);
                if (!page.HasMore) await scope.SetSettingAsync(SettingKeys.LastPullUtc, scope.UtcNow, ct);
                return true;
            }, ct);

            cursor = page.NextCursor;
            if (!page.HasMore) return null;
        }
    }
}
