using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Infrastructure.Sync;
using Zenmerix.Desktop.Infrastructure.Time;

namespace Zenmerix.Desktop.Infrastructure.Persistence;

/// <summary>
/// <see cref="ILocalDatabase"/> over <see cref="LocalDbContext"/>. Reads get a fresh no-tracking
/// context. Writes run one at a time: each gets a fresh context and a transaction, the work runs,
/// its changes are saved and committed together with any counters and outbox operations, and
/// <see cref="IOutboxSignal.OperationsCommitted"/> is raised only after the commit. A throwing
/// work leaves nothing behind. A write must not start another write (the gate is not re-entrant).
/// </summary>
internal sealed class LocalDatabase : ILocalDatabase
{
    private readonly IDbContextFactory<LocalDbContext> _factory;
    private readonly TimeProvider _time;
    private readonly OutboxSignal _signal;
    private readonly HlcProvider _hlc;
    private readonly IActorProvider _actor;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LocalDatabase(IDbContextFactory<LocalDbContext> factory, TimeProvider time, OutboxSignal signal,
        HlcProvider hlc, IActorProvider actor)
    {
        _factory = factory;
        _time = time;
        _signal = signal;
        _hlc = hlc;
        _actor = actor;
    }

    public async Task<T> ReadAsync<T>(Func<DbContext, Task<T>> query, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        return await query(db);
    }

    public async Task<T> WriteAsync<T>(Func<IWriteScope, Task<T>> work, CancellationToken ct = default)
    {
        T result;
        int enqueued;
        await _gate.WaitAsync(ct);
        try
        {
            await using var db = await _factory.CreateDbContextAsync(ct);
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            var scope = new WriteScope(db, _time.GetUtcNow().UtcDateTime, _hlc, _actor);
            result = await work(scope);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            enqueued = scope.Enqueued;
        }
        finally
        {
            _gate.Release();
        }

        if (enqueued > 0) _signal.Raise();
        return result;
    }
}

/// <summary>One write: its context (inside the open transaction), clock, counters and outbox.</summary>
internal sealed class WriteScope : IWriteScope
{
    private readonly OutboxWriter _outbox;

    public WriteScope(DbContext db, DateTime utcNow, HlcProvider hlc, IActorProvider actor)
    {
        Db = db;
        UtcNow = utcNow;
        _outbox = new OutboxWriter(this, hlc, actor);
    }

    public DbContext Db { get; }

    public DateTime UtcNow { get; }

    public IOutboxWriter Outbox => _outbox;

    /// <summary>Operations enqueued in this write.</summary>
    public int Enqueued => _outbox.Count;

    /// <summary>
    /// Bumps the counter in the database at once, inside the write's transaction: the first value
    /// of a new counter is 1, two calls in one write give consecutive values, and a rolled-back
    /// write gives its numbers back.
    /// </summary>
    public async Task<long> NextCounterAsync(string name, CancellationToken ct = default)
    {
        var values = await Db.Database.SqlQuery<long>(
            $"INSERT INTO sys_counters (Name, Value) VALUES ({name}, 1) ON CONFLICT (Name) DO UPDATE SET Value = Value + 1 RETURNING Value")
            .ToListAsync(ct);
        return values.Single();
    }
}
