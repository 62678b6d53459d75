using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Infrastructure.Persistence;

namespace Zenmerix.Desktop.Infrastructure.Sync;

/// <summary>
/// Shared EF queries for outbox-derived state: pending and rejected counts,
/// the oldest pending operation time and the local device sequence counter.
/// </summary>
internal static class OutboxQueries
{
    public static async Task<OutboxStats> ReadStatsAsync(DbContext db, CancellationToken ct)
    {
        var outbox = db.Set<OutboxOperation>();
        // The counts are separate queries, so concurrent writes can make them disagree.
        var pending = await outbox.CountAsync(o => o.State == OutboxState.Pending, ct);
        var rejected = await outbox.CountAsync(o => o.State == OutboxState.Rejected, ct);
        // Skips the ordered query when nothing is pending, leaving null. Oldest is taken by lowest
        // DeviceSeq, not by OccurredAtUtc, so device sequence order is trusted as occurrence
        // order.
        var oldest = pending == 0
            ? null
            : await outbox.Where(o => o.State == OutboxState.Pending)
                .OrderBy(o => o.DeviceSeq)
                .Select(o => (DateTime?)o.OccurredAtUtc)
                .FirstOrDefaultAsync(ct);
        // A missing "sync.device_seq" row reads as 0; the nullable cast lets the missing row
        // become null first.
        var counter = await db.Set<LocalCounter>()
            .Where(c => c.Name == Counters.DeviceSeq)
            .Select(c => (long?)c.Value)
            .FirstOrDefaultAsync(ct) ?? 0L;
        return new OutboxStats(pending, rejected, oldest, counter);
    }
}
