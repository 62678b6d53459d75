namespace Zenmerix.Desktop.Core.Time;

/// <summary>
/// Thread-safe HLC. Call <see cref="Now"/> for local events, <see cref="Observe"/>
/// when a remote timestamp is received. Persist <see cref="Last"/> so the next run
/// resumes above the highest value it ever produced.
/// </summary>
public sealed class HybridLogicalClock
{
    /// <summary>How far ahead of wall time an observed remote timestamp may be before we refuse it.</summary>
    public TimeSpan MaxForwardDrift { get; init; } = TimeSpan.FromHours(24);

    public string Node { get; }

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private long _wall;
    private int _counter;

    public HybridLogicalClock(string node, TimeProvider? time = null, HlcTimestamp? restoreFrom = null)
    {
        // '-' separates the fields in the string form of a timestamp.
        if (string.IsNullOrWhiteSpace(node) || node.Contains('-'))
            throw new ArgumentException("Node id must be non-empty and contain no '-'.", nameof(node));

        Node = node;
        _time = time ?? TimeProvider.System;

        // Resuming from the persisted Last keeps new values above it, even if the wall clock moved
        // backwards between runs.
        if (restoreFrom is { } last)
        {
            _wall = last.WallMs;
            _counter = last.Counter;
        }
    }

    /// <summary>Highest timestamp issued or observed so far.</summary>
    public HlcTimestamp Last
    {
        get { lock (_gate) return new(_wall, _counter, Node); }
    }

    public HlcTimestamp Now()
    {
        // The lock makes read-and-advance atomic, so concurrent callers never receive the same
        // timestamp.
        lock (_gate)
        {
            var pt = _time.GetUtcNow().ToUnixTimeMilliseconds();
            // If the wall clock has not passed the last wall, reuse it and bump the counter. For
            // example, (1000, 3) with a clock reading of 998 gives (1000, 4).
            if (pt > _wall) { _wall = pt; _counter = 0; }
            else _counter++;
            return new(_wall, _counter, Node);
        }
    }

    /// <summary>Incorporate a remote timestamp so the next local event is causally after it.</summary>
    public HlcTimestamp Observe(HlcTimestamp remote)
    {
        lock (_gate)
        {
            var pt = _time.GetUtcNow().ToUnixTimeMilliseconds();
            // This check runs before any state changes, so a rejected remote leaves the clock
            // untouched.
            if (remote.WallMs - pt > (long)MaxForwardDrift.TotalMilliseconds)
                throw new InvalidOperationException(
                    $"Remote HLC {remote} is more than {MaxForwardDrift} ahead of the local clock; refusing to adopt it.");

            // The counter follows whichever sources share the maximum wall. For example, local
            // (1000, 2), remote (1000, 5) and a clock reading of 990 give (1000, 6).
            var newWall = Math.Max(Math.Max(_wall, remote.WallMs), pt);
            if (newWall == _wall && newWall == remote.WallMs)
                _counter = Math.Max(_counter, remote.Counter) + 1;
            else if (newWall == _wall)
                _counter++;
            else if (newWall == remote.WallMs)
                _counter = remote.Counter + 1;
            else
                _counter = 0;

            _wall = newWall;
            return new(_wall, _counter, Node);
        }
    }
}
