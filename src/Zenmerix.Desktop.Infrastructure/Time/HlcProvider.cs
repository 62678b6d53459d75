using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Core.Time;
using Zenmerix.Desktop.Infrastructure.Persistence;

namespace Zenmerix.Desktop.Infrastructure.Time;

/// <summary>
/// Holds the device's hybrid logical clock. It exists once the device is known (the node id is the
/// device id) and resumes above the last stamp it issued, so stamps never go backwards across
/// runs; until then <see cref="Clock"/> throws.
/// </summary>
public sealed class HlcProvider
{
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private volatile HybridLogicalClock? _clock;

    public HlcProvider(TimeProvider time) => _time = time;

    public bool IsInitialized => _clock is not null;

    public HybridLogicalClock Clock =>
        _clock ?? throw new InvalidOperationException("The HLC is not initialised: the device is not enrolled yet.");

    /// <summary>
    /// Starts the clock for <paramref name="deviceId"/>, above <paramref name="restoreFrom"/> and
    /// above anything an earlier clock of this run issued. Repeating it for the same device does
    /// nothing.
    /// </summary>
    public void Initialize(Guid deviceId, HlcTimestamp? restoreFrom)
    {
        var node = deviceId.ToString("N");
        lock (_gate)
        {
            if (_clock?.Node == node) return;
            var last = _clock?.Last;
            var resume = last is { } l && (restoreFrom is not { } r || l > r) ? l : restoreFrom;
            _clock = new HybridLogicalClock(node, _time, resume);
        }
    }

    /// <summary>
    /// The highest stamp in the outbox, the last one this device issued, or null when it is empty.
    /// Stamps are zero-padded, so the text maximum is the latest.
    /// </summary>
    internal static async Task<HlcTimestamp?> ReadLastIssuedAsync(DbContext db, CancellationToken ct)
    {
        var max = await db.Set<OutboxOperation>().MaxAsync(o => (string?)o.Hlc, ct);
        return HlcTimestamp.TryParse(max, out var ts) ? ts : null;
    }
}
