using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Zenmerix.Desktop.Core.Ids;

/// <summary>
/// UUIDv7 (RFC 9562): 48-bit unix-ms timestamp, then version/variant bits and random /
/// counter fill. Sortable by creation time and globally unique without any coordination.
///
/// Exists on the desktop because Guid.CreateVersion7() only shipped in .NET 9 and this
/// client is net8.0.
/// </summary>
public sealed partial class Uuid7
{
    public static Uuid7 Default { get; } = new();

    /// <summary>A new UUIDv7 from the shared default generator.</summary>
    public static Guid NewGuid() => Default.Next();

    /// <summary>The creation time embedded in a v7 Guid. Null if <paramref name="id"/> is not v7.</summary>
    public static DateTimeOffset? GetTimestamp(Guid id)
    {
        Span<byte> bytes = stackalloc byte[16];
        // Writing big-endian gives the byte layout defined by RFC 9562, unlike Guid's default
        // mixed-endian layout.
        id.TryWriteBytes(bytes, bigEndian: true, out _);
        // The version is the high nibble of byte 6.
        if (bytes[6] >> 4 != 7) return null;
        // Bytes 0 to 5 hold the 48-bit big-endian unix-ms timestamp.
        return DateTimeOffset.FromUnixTimeMilliseconds(
            ((long)bytes[0] << 40) | ((long)bytes[1] << 32) | ((long)bytes[2] << 24)
            | ((long)bytes[3] << 16) | ((long)bytes[4] << 8) | bytes[5]);
    }

    /// <summary>3-way unsigned bytewise comparison — matches Postgres uuid ordering, not .NET Guid.CompareTo byte order.</summary>
    public static int CompareByteOrder(Guid a, Guid b)
    {
        Span<byte> ba = stackalloc byte[16], bb = stackalloc byte[16];
        a.TryWriteBytes(ba, bigEndian: true, out _);
        b.TryWriteBytes(bb, bigEndian: true, out _);
        // Comparing the two big-endian halves as unsigned 64-bit values is equivalent to an
        // unsigned bytewise comparison of all 16 bytes.
        var hiCmp = BinaryPrimitives.ReadUInt64BigEndian(ba).CompareTo(BinaryPrimitives.ReadUInt64BigEndian(bb));
        if (hiCmp != 0) return hiCmp;
        return BinaryPrimitives.ReadUInt64BigEndian(ba[8..]).CompareTo(BinaryPrimitives.ReadUInt64BigEndian(bb[8..]));
    }

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private long _lastMs = -1;
    private int _counter;

    public Uuid7(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// A new UUIDv7 from this generator. The 12 bits after the version hold a counter that restarts
    /// each millisecond, so ids from one generator sort in creation order; if the counter runs out
    /// (or the clock steps back) the timestamp is carried forward from the last one issued.
    /// </summary>
    public Guid Next()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes[8..]);

        long ms;
        int counter;
        lock (_gate)
        {
            ms = _time.GetUtcNow().ToUnixTimeMilliseconds();
            if (ms > _lastMs)
            {
                _lastMs = ms;
                _counter = 0;
            }
            else if (++_counter > 0xFFF)
            {
                _lastMs++;
                _counter = 0;
            }

            ms = _lastMs;
            counter = _counter;
        }

        bytes[0] = (byte)(ms >> 40);
        bytes[1] = (byte)(ms >> 32);
        bytes[2] = (byte)(ms >> 24);
        bytes[3] = (byte)(ms >> 16);
        bytes[4] = (byte)(ms >> 8);
        bytes[5] = (byte)ms;
        // Version 7 in the high nibble of byte 6, the counter in the 12 bits after it.
        bytes[6] = (byte)(0x70 | (counter >> 8));
        bytes[7] = (byte)counter;
        // RFC 9562 variant: the two high bits of byte 8 are 10.
        bytes[8] = (byte)(0x80 | (bytes[8] & 0x3F));
        return new Guid(bytes, bigEndian: true);
    }
}
