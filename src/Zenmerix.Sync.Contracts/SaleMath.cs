using System;
using System.Collections.Generic;

namespace Zenmerix.Sync.Contracts;

/// <summary>Shared sale arithmetic: line amounts, header totals and the cash
/// tender split.</summary>
public static class SaleMath
{
    public readonly record struct LineAmounts(decimal Gross, decimal Discount, decimal Vat, decimal Total);

    public readonly record struct Totals(decimal SubTotal, decimal DiscountTotal, decimal VatTotal, decimal GrandTotal);

    /// <summary>Discount is a percent of the gross; VAT is charged on the
    /// discounted net.</summary>
    public static LineAmounts Line(int quantity, decimal unitPrice, decimal vatPercent, decimal discountPercent)
    {
        // Gross stays unrounded; only discount, VAT and total are rounded. Example: 2 × 10.00 at
        // 10% discount, 16% VAT gives gross 20, discount 2, net 18, VAT 2.88, total 20.88.
        var gross = quantity * unitPrice;
        var discount = discountPercent / 100m * gross;
        var net = gross - discount;
        var vat = vatPercent / 100m * net;
        // Total is rounded from the unrounded net plus VAT, so it can differ by a cent from the
        // rounded discount and VAT subtracted from gross. Math.Round without a mode rounds
        // midpoints to even (2.345 → 2.34).
        return new LineAmounts(gross, Math.Round(discount, 2), Math.Round(vat, 2), Math.Round(net + vat, 2));
    }

    public static Totals Header(IEnumerable<LineAmounts> lines, decimal commonCharge = 0m)
    {
        decimal discountTotal = 0m;
        decimal vatTotal = 0m;
        decimal lineTotal = 0m;
        foreach (var line in lines)
        {
            discountTotal += line.Discount;
            vatTotal += line.Vat;
            lineTotal += line.Total;
        }

        // SubTotal rebuilds gross from the rounded parts: 20.88 + 2 − 2.88 = 20. The common charge
        // goes into GrandTotal only.
        return new Totals(
            Math.Round(lineTotal + discountTotal - vatTotal, 2),
            Math.Round(discountTotal, 2),
            Math.Round(vatTotal, 2),
            Math.Round(lineTotal + commonCharge, 2));
    }

    /// <summary>Cash split: amount = min(tendered, due), change = the rest.
    /// A negative due counts as zero.</summary>
    public static (decimal Amount, decimal Change) CashTender(decimal tendered, decimal due)
    {
        // Negative tendered throws, while a negative due is clamped to zero.
        if (tendered < 0m)
            throw new ArgumentOutOfRangeException(nameof(tendered));
        if (due < 0m)
            due = 0m;

        // Example: tendered 50, due 32.50 gives (32.50, 17.50); tendered 20, due 32.50 gives (20,
        // 0).
        var amount = Math.Min(tendered, due);
        return (amount, tendered - amount);
    }
}
