using Zenmerix.Desktop.Core.Time;
using Zenmerix.Desktop.Infrastructure.Time;

namespace Zenmerix.Desktop.Infrastructure.Agent;

using System;
using System.Threading;

using Microsoft.Extensions.Logging;

/// <summary>
/// Singleton observing server-clock skew. Feed a server UTC instant (from any
/// server response); it records the skew (server − device) for diagnostics and
/// merges it into the device <see cref="HlcProvider"/> so future stamps stay
/// monotonic even when the device clock lags the server.
/// </summary>
public sealed class ServerClock
{
    private readonly HlcProvider _hlc;
    private readonly TimeProvider _time;
    private readonly ILogger<ServerClock> _log;

    /// <summary>
    /// Skew is kept as raw ticks so it can be swapped atomically with Interlocked; a 64-bit
    /// TimeSpan write could tear on a 32-bit runtime.
    /// </summary>
    private long _skewTicks;
    /// <summary>
    /// Set to 1 once the first skew is stored; Skew reads this flag first so that a zero skew is
    /// not taken for "never observed".
    /// </summary>
    private int _hasSkew;

    public ServerClock(HlcProvider hlc, TimeProvider time, ILogger<ServerClock> log)
    {
        _hlc = hlc;
        _time = time;
        _log = log;
    }

    /// <summary>Latest observed skew (server − device), or null before any observation.</summary>
    public TimeSpan? Skew
        => Volatile.Read(in _hasSkew) == 1 ? TimeSpan.FromTicks(Interlocked.Read(in _skewTicks)) : null;

    /// <summary>
    /// Records the skew of a server instant and advances the HLC from it. A skew
    /// the HLC rejects is recorded for diagnostics but not merged.
    /// </summary>
    public void Observe(DateTime serverTimeUtc)
    {
        // A default DateTime means no server time came with the response, so nothing is recorded
        // and the HLC is left alone.
        if (serverTimeUtc == default)
        {
            return;
        }

        // Local and Unspecified instants are relabelled as UTC without any conversion, because
        // every caller is expected to pass server UTC.
        var server = serverTimeUtc.Kind == DateTimeKind.Utc
            ? serverTimeUtc
            : DateTime.SpecifyKind(serverTimeUtc, DateTimeKind.Utc);

        var skew = server - _time.GetUtcNow().UtcDateTime;
        Interlocked.Exchange(ref _skewTicks, skew.Ticks);
        // The flag is written after the ticks, so a reader that sees 1 also sees a stored skew.
        Volatile.Write(ref _hasSkew, 1);

        // The skew is recorded even before the HLC exists; only the merge waits for
        // initialisation.
        if (!_hlc.IsInitialized)
        {
            return;
        }

        try
        {
            // Unix milliseconds with logical counter 0, e.g. 1970-01-01T00:00:01Z becomes 1000 ms.
            var serverMs = new DateTimeOffset(server).ToUnixTimeMilliseconds();
            _hlc.Clock.Observe(new HlcTimestamp(serverMs, 0, "server"));
        }
        catch (InvalidOperationException ex)
        {
            // The HLC rejected the server instant — log only, never merge a bad clock.
            _log.LogWarning("Server clock is {Skew} ahead of the device; not merged into the HLC ({Message})", skew, ex.Message);
        }
    }
}
