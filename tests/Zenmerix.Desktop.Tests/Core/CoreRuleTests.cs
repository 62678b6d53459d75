/*
 * Unit checks on core rules that need no host: UUIDv7 generation under a frozen clock, the hybrid
 * logical clock's monotonic stamps and its bound on remote stamps, receipt number parsing and
 * formatting, sale line and header arithmetic with cash tender, and device credential parsing.
 * Each test feeds exact values and compares exact results, so the tests double as worked examples
 * of those rules.
 */
using Microsoft.Extensions.Time.Testing;
using Zenmerix.Desktop.Core.Ids;
using Zenmerix.Desktop.Core.Receipts;
using Zenmerix.Desktop.Core.Time;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Tests.Core;

public class CoreRuleTests
{
    [Fact]
    public void Uuid7_ids_are_version_7_and_sort_in_creation_order_within_one_millisecond()
    {
        // The clock is frozen, so all 5000 ids share one millisecond and their order cannot come
        // from the timestamp.
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.Zero));
        var gen = new Uuid7(time);

        var ids = Enumerable.Range(0, 5000).Select(_ => gen.Next()).ToList();

        Assert.All(ids, id => Assert.Equal(7, id.Version));
        // The top two bits of the variant nibble must be binary 10.
        Assert.All(ids, id => Assert.Equal(0b10, id.Variant >> 2));
        Assert.Equal(time.GetUtcNow(), Uuid7.GetTimestamp(ids[0]));
        // Each id must sort strictly after the one before it when compared byte by byte.
        for (var i = 1; i < ids.Count; i++)
            Assert.True(Uuid7.CompareByteOrder(ids[i - 1], ids[i]) < 0, $"id {i} does not sort after id {i - 1}");
    }

    [Fact]
    public void Hlc_never_goes_backwards_and_refuses_a_remote_stamp_too_far_ahead()
    {
        // The wall clock reads behind the last stamp the previous run issued.
        var time = new FakeTimeProvider(DateTimeOffset.FromUnixTimeMilliseconds(990_000));
        // The last stamp of the previous run is 10,000 ms ahead of the wall clock (1,000,000
        // against 990,000).
        var first = new HlcTimestamp(1_000_000, 3, "dev1");
        var clock = new HybridLogicalClock("dev1", time, first);

        var second = clock.Now();
        // A remote stamp at the same millisecond with counter 7 yields counter 8 under this
        // device's id, above both the local 3 and the remote 7.
        var observed = clock.Observe(new HlcTimestamp(1_000_000, 7, "srv"));

        Assert.True(second > first);
        Assert.Equal(new HlcTimestamp(1_000_000, 8, "dev1"), observed);
        // A remote stamp 25 hours past the wall clock is refused: Observe throws and Last stays at
        // the stamp observed before it.
        var tooFar = new HlcTimestamp(990_000 + (long)TimeSpan.FromHours(25).TotalMilliseconds, 0, "srv");
        Assert.Throws<InvalidOperationException>(() => clock.Observe(tooFar));
        Assert.Equal(observed, clock.Last);
        // A new clock seeded with Last still issues a later stamp, so a restart cannot go
        // backwards.
        Assert.True(new HybridLogicalClock("dev1", time, clock.Last).Now() > observed);
    }

    /// <summary>
    /// A valid number parses into its code and sequence and formats back to the same text; a zero
    /// sequence, a one-digit code and null are refused.
    /// </summary>
    [Theory]
    [InlineData("T02-000184", true, "T02", 184)]
    [InlineData("T02-000000", false, "", 0)]
    [InlineData("T2-000184", false, "", 0)]
    [InlineData(null, false, "", 0)]
    public void ReceiptNumber_parses_only_T_codes_with_six_digit_sequences(string? value, bool ok, string code, long seq)
    {
        Assert.Equal(ok, ReceiptNumber.TryParse(value, out var parsedCode, out var parsedSeq));
        if (!ok) return;
        Assert.Equal((code, seq), (parsedCode, parsedSeq));
        Assert.Equal(value, ReceiptNumber.Format(code, seq));
    }

    [Fact]
    public void ReceiptNumber_format_rejects_a_blank_code_and_a_sequence_below_one()
    {
        Assert.Throws<ArgumentException>(() => ReceiptNumber.Format(" ", 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => ReceiptNumber.Format("T02", 0));
    }

    [Fact]
    public void SaleMath_gives_the_figures_its_comments_give()
    {
        // 2 × 10.00 = 20 gross; the 10% discount is 2; VAT at 16% on the 18 net is 2.88; the total
        // is 18 + 2.88 = 20.88.
        var line = SaleMath.Line(2, 10.00m, vatPercent: 16m, discountPercent: 10m);
        Assert.Equal(new SaleMath.LineAmounts(20m, 2m, 2.88m, 20.88m), line);

        // The header sums the lines (20 + 5 = 25 gross, 2 discount, 2.88 VAT) and adds the common
        // charge: 20.88 + 5 + 1.50 = 27.38.
        var totals = SaleMath.Header([line, SaleMath.Line(1, 5m, 0m, 0m)], commonCharge: 1.50m);
        Assert.Equal(new SaleMath.Totals(25m, 2m, 2.88m, 27.38m), totals);

        // Cash tender returns the amount applied and the change. 50 against 32.50 applies 32.50
        // and gives 17.50 back. 20 is applied in full with no change. Against a due of -1, nothing
        // is applied and all 5 is returned. A negative tender throws.
        Assert.Equal((32.50m, 17.50m), SaleMath.CashTender(50m, 32.50m));
        Assert.Equal((20m, 0m), SaleMath.CashTender(20m, 32.50m));
        Assert.Equal((0m, 5m), SaleMath.CashTender(5m, -1m));
        Assert.Throws<ArgumentOutOfRangeException>(() => SaleMath.CashTender(-1m, 10m));
    }

    /// <summary>
    /// Formatting must reproduce the first row exactly, so everything after the first colon, ":x"
    /// included, is the secret. A short secret, the empty GUID and a missing id are refused.
    /// </summary>
    [Theory]
    [InlineData("3f2504e0-4f89-41d3-9a0c-0305e82c3301:0123456789abcdef0123456789abcdef:x", true)]
    [InlineData("3f2504e0-4f89-41d3-9a0c-0305e82c3301:short", false)]
    [InlineData("00000000-0000-0000-0000-000000000000:0123456789abcdef0123456789abcdef", false)]
    [InlineData(":0123456789abcdef0123456789abcdef", false)]
    public void Device_credential_parses_only_as_the_protocol_says(string value, bool ok)
    {
        Assert.Equal(ok, SyncProtocol.TryParseDeviceCredential(value, out var id, out var secret));
        if (ok) Assert.Equal(value, SyncProtocol.FormatDeviceCredential(id, secret));
    }
}
