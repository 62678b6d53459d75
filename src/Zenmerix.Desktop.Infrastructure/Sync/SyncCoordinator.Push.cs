/*
 * Each loop reads a due batch, sends it in one request, pairs the server's results with the
 * operations by position, and records them all in one write, calling the result handler registered
 * for each operation's type. The loop goes on while batches come back full and stops at the first
 * short or empty batch, or at the first failure, which is returned to the cycle.
 */
using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Infrastructure.Api;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Infrastructure.Sync;

internal sealed partial class SyncCoordinator
{
    /// <summary>
    /// Sends the due pending operations in DeviceSeq order, a batch of at most
    /// <see cref="SyncProtocol.MaxPushBatch"/> at a time, and records each result in one write
    /// with the module's result handler: a success acknowledges, a rejection is final, a deferral
    /// stays pending until a later attempt. Null when everything due went through.
    /// </summary>
    private async Task<Error?> PushAsync(CancellationToken ct)
    {
        while (true)
        {
            var now = _time.GetUtcNow().UtcDateTime;
            // Ordering by DeviceSeq sends the operations in the order this till enqueued them.
            var batch = await _db.ReadAsync(db => db.Set<OutboxOperation>()
                .Where(o => o.State == OutboxState.Pending && (o.NextAttemptAtUtc == null || o.NextAttemptAtUtc <= now))
                .OrderBy(o => o.DeviceSeq)
                .Take(SyncProtocol.MaxPushBatch)
                .ToListAsync(ct), ct);
            if (batch.Count == 0) return null;

            var pushed = await _api.PushAsync(new PushRequest { Operations = [.. batch.Select(ToOperation)] }, ct);
            if (!pushed.IsSuccess) return pushed.Error;
            var results = pushed.Value.Results;
            // Results are matched by index, so a count mismatch stops before any write: the whole
            // batch stays pending with no attempt counted.
            if (results.Count != batch.Count)
                return new Error(ServerErrorCodes.InvalidResponse,
                    $"The server answered {results.Count} results for {batch.Count} operations.");

            await _db.WriteAsync(async scope =>
            {
                var ids = batch.Select(o => o.OpId).ToList();
                // The batch came from a separate read, so the rows to change are loaded again in
                // this write scope, where their changes are saved.
                var rows = await scope.Db.Set<OutboxOperation>().Where(o => ids.Contains(o.OpId)).ToDictionaryAsync(o => o.OpId, ct);
                for (var i = 0; i < batch.Count; i++)
                {
                    var op = rows[batch[i].OpId];
                    var result = results[i];
                    // Attempts is raised before RetryDelay reads it: the first deferral waits 5 s,
                    // the second 10 s, the seventh 320 s, and the eighth would be 640 s but is
                    // capped at 600.
                    op.Attempts++;
                    op.LastAttemptAtUtc = scope.UtcNow;
                    op.ResultJson = SyncJson.Serialize(result);
                    // With no handler for the type, the outcome is only recorded on the row.
                    var handler = _resultHandlers.FirstOrDefault(h => h.OperationType == op.Type);
                    if (OperationStatus.IsTerminalSuccess(result.Status))
                    {
                        op.State = OutboxState.Acknowledged;
                        op.CompletedAtUtc = scope.UtcNow;
                        op.NextAttemptAtUtc = null;
                        op.LastError = null;
                        if (handler is not null) await handler.OnAcknowledgedAsync(op.ToInfo(), result, scope, ct);
                    }
                    else if (result.Status == OperationStatus.Rejected)
                    {
                        op.State = OutboxState.Rejected;
                        op.CompletedAtUtc = scope.UtcNow;
                        op.NextAttemptAtUtc = null;
                        // The server's message is kept when there is one, otherwise its code.
                        op.LastError = result.Message ?? result.Code;
                        if (handler is not null) await handler.OnRejectedAsync(op.ToInfo(), result, scope, ct);
                    }
                    else
                    {
                        // Deferred: tried again after a wait that doubles with each attempt.
                        op.NextAttemptAtUtc = scope.UtcNow + RetryDelay(op.Attempts);
                        op.LastError = result.Message ?? result.Code;
                    }
                }

                // Stamped for every recorded batch, even one holding only deferrals.
                await scope.SetSettingAsync(SettingKeys.LastPushUtc, scope.UtcNow, ct);
                return true;
            }, ct);

            // A full batch cannot loop forever on deferrals: deferred rows now have a future
            // NextAttemptAtUtc, so the next read skips them.
            if (batch.Count < SyncProtocol.MaxPushBatch) return null;
        }
    }

    /// <summary>5 s after the first deferral, doubling up to 10 minutes.</summary>
    private static TimeSpan RetryDelay(int attempts) =>
        TimeSpan.FromSeconds(Math.Min(600, 5 * Math.Pow(2, Math.Min(attempts - 1, 10))));

    /// <summary>
    /// DependsOn stays null when nothing was stored for it, as EnqueueAsync writes no JSON for an
    /// empty list.
    /// </summary>
    private static SyncOperation ToOperation(OutboxOperation op) => new()
    {
        OpId = op.OpId,
        DeviceSeq = op.DeviceSeq,
        Type = op.Type,
        Hlc = op.Hlc,
        OccurredAtUtc = op.OccurredAtUtc,
        ActorUserId = op.ActorUserId,
        DependsOn = op.DependsOnJson is null ? null : SyncJson.Deserialize<List<Guid>>(op.DependsOnJson),
        PayloadJson = op.PayloadJson,
    };
}
