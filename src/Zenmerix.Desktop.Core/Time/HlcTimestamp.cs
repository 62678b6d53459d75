/*
 * Orders, prints and parses hybrid logical timestamps. Comparison goes by wall milliseconds, then
 * counter, then node, and the zero-padded text form is what TryParse reads back.
 */
using System.Globalization;

namespace Zenmerix.Desktop.Core.Time;

/// <summary>
/// Hybrid logical timestamp: wall clock milliseconds + counter + node id.
/// Totally ordered, so two nodes can merge offline edits deterministically
/// without trusting each device's wall clock alone.
/// </summary>
public readonly record struct HlcTimestamp(long WallMs, int Counter, string Node)
    : IComparable<HlcTimestamp>
{
    public int CompareTo(HlcTimestamp other)
    {
        var wall = WallMs.CompareTo(other.WallMs);
        if (wall != 0) return wall;
        var counter = Counter.CompareTo(other.Counter);
        if (counter != 0) return counter;
        // An ordinal compare keeps the order the same on every machine; with equal WallMs and
        // Counter, node "n1" sorts before "n2".
        return string.CompareOrdinal(Node, other.Node);
    }

    public static bool operator <(HlcTimestamp a, HlcTimestamp b)  => a.CompareTo(b) < 0;
    public static bool operator >(HlcTimestamp a, HlcTimestamp b)  => a.CompareTo(b) > 0;
    public static bool operator <=(HlcTimestamp a, HlcTimestamp b) => a.CompareTo(b) <= 0;
    public static bool operator >=(HlcTimestamp a, HlcTimestamp b) => a.CompareTo(b) >= 0;

    /// <summary>Wire/storage form: zero-padded, lexicographically sortable: "1714000000000-00042-n123".</summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
            $"{WallMs:D13}-{Counter:D5}-{Node}");

    public static bool TryParse(string? value, out HlcTimestamp ts)
    {
        ts = default;
        if (string.IsNullOrEmpty(value)) return false;
        // Splits into at most three parts, so "1714000000000-00042-n123" gives node "n123", and
        // any later hyphen stays inside the node.
        var parts = value.Split('-', 3);
        if (parts.Length != 3 || parts[2].Length == 0) return false;
        // NumberStyles.None rejects signs and spaces, so a negative wall or counter never parses.
        if (!long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var wall)) return false;
        if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var counter)) return false;
        ts = new HlcTimestamp(wall, counter, parts[2]);
        return true;
    }

    public static HlcTimestamp Parse(string value) =>
        TryParse(value, out var ts)
            ? ts
            : throw new FormatException($"Not an HLC timestamp: '{value}'.");
}
