using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Core.Ids;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Desktop.Infrastructure.Time;

namespace Zenmerix.Desktop.Infrastructure.Sync;

/// <summary>
/// The outbox of one write scope: each operation is added to the scope's context, so it commits
/// with the business rows or not at all.
/// </summary>
internal sealed class OutboxWriter : IOutboxWriter
{
    private readonly IWriteScope _scope;
    private readonly HlcProvider _hlc;
    private readonly IActorProvider _actor;

    public OutboxWriter(IWriteScope scope, HlcProvider hlc, IActorProvider actor)
    {
        _scope = scope;
        _hlc = hlc;
        _actor = actor;
    }

    /// <summary>Operations enqueued so far in this scope.</summary>
    public int Count { get; private set; }

    public async Task<Guid> EnqueueAsync<TPayload>(string type, TPayload payload,
        IReadOnlyCollection<Guid>? dependsOn = null, CancellationToken ct = default)
        where TPayload : class
    {
        var op = new OutboxOperation
        {
            OpId = Uuid7.NewGuid(),
            DeviceSeq = await _scope.NextCounterAsync(Counters.DeviceSeq, ct),
            Type = type,
            Hlc = _hlc.Clock.Now().ToString(),
            OccurredAtUtc = _scope.UtcNow,
            ActorUserId = _actor.CurrentActorUserId,
            PayloadJson = SyncJson.Serialize(payload),
            DependsOnJson = dependsOn is { Count: > 0 } ? SyncJson.Serialize(dependsOn) : null,
            State = OutboxState.Pending,
        };
        _scope.Db.Set<OutboxOperation>().Add(op);
        Count++;
        return op.OpId;
    }
}
