using Zenmerix.Desktop.Application.Sync;
using Microsoft.EntityFrameworkCore;

namespace Zenmerix.Desktop.Application.Persistence;

/// <summary>
/// The local encrypted database — the ONE abstraction every repository
/// and sync handler use for business data. All create/update/device-op flows MUST go
/// through <see cref="WriteAsync{T}"/>: it yields an <see cref="IWriteScope"/> carrying
/// the context, the outbox writer and the local counters; reads use
/// <see cref="ReadAsync{T}"/>.
/// </summary>
public interface ILocalDatabase
{
    /// <summary>
    /// Reads get the bare context with no outbox or counters, so writes do not belong here.
    /// </summary>
    Task<T> ReadAsync<T>(Func<DbContext, Task<T>> query, CancellationToken ct = default);
    /// <summary>
    /// Outbox enqueues and counter allocations made through the scope commit together with the
    /// business rows.
    /// </summary>
    Task<T> WriteAsync<T>(Func<IWriteScope, Task<T>> work, CancellationToken ct = default);
}

public interface IWriteScope
{
    DbContext Db { get; }

    /// <summary>
    /// Enqueue here so the operation commits in the same transaction as the rows.
    /// </summary>
    IOutboxWriter Outbox { get; }

    /// <summary>Allocates the next value of a local counter (<c>SyncCounter</c>).</summary>
    Task<long> NextCounterAsync(string name, CancellationToken ct = default);

    /// <summary>Single UTC clock for the whole write.</summary>
    DateTime UtcNow { get; }
}
