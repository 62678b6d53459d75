using Zenmerix.Desktop.Core.Results;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Modules.Pos.Domain;

/// <summary>
/// Settles a list of entered tenders into the payment rows a sale records.
/// The rule, in order: <b>manual</b> payments come off the amount due first; whatever is left is
/// <b>cash</b> — tendered in full, with the part that's actually kept separated out from the change
/// handed back; and if <b>any shortfall remains</b>, it's rung up under <b>credit</b> (an open
/// debt) — but only when the tenant allows it, the till ticks that it's fine, and the customer is a
/// real, allowed debtor.
///
/// Why manual is settled first and capped at what's due: a card slip or a mobile-money confirmation is
/// an exact amount that went through, so it can't be "more than due" the way cash can be over-tendered
/// (the excess is change, which only cash can give you).
///
/// The cash number keeps two faces, which is why the result separates <c>AmountTendered</c> from
/// <c>Amount</c>: what the customer handed over, and the money the sale actually keeps.
/// </summary>
public static class TenderCalculator
{
    /// <summary>Max length of a payment reference.</summary>
    public const int ReferenceMax = 100;

    /// <summary>
    /// Settles a sale's tender list, or says why it can't be settled.
    /// </summary>
    /// <param name="grandTotal">The sale total.</param>
    /// <param name="tenders">The entered payment legs, in any order — manual/card legs are settled first, then cash.</param>
    /// <param name="payRemainderOnCredit">The cashier's tick that a shortfall goes on credit.</param>
    /// <param name="creditSalesEnabled">Whether the tenant allows credit sales.</param>
    /// <param name="customer">The sale's customer — drives the credit rule. Null means no customer was picked.</param>
    public static Result<TenderSettlement> Settle(
        decimal grandTotal, IReadOnlyList<TenderInput> tenders,
        bool payRemainderOnCredit, bool creditSalesEnabled, CreditCustomer? customer)
    {
        ArgumentNullException.ThrowIfNull(tenders);
        // A zero total passes, but then any cash is refused as already covered and any manual leg
        // as more than due.
        if (grandTotal < 0m) return PosErrors.Of("invalid_tender", "The sale total can't be negative.");

        var legs = new List<SettledTender>();
        var due = grandTotal;   // what's left to cover after settling

        // --- 1) Manual / card payments: the customer's money, capped at what's due. -------------
        // Capped, not cash-reconciled: a slip or a confirmation is exact, and there's no till that
        // could hand change back on one anyway.
        foreach (var manual in tenders.Where(t => t.Kind == "Manual"))
        {
            // The `is not > 0` pattern also rejects a null id.
            if (manual.PaymentTypeId is not > 0 || string.IsNullOrWhiteSpace(manual.PaymentTypeName))
                return PosErrors.Of("payment_type_required", "Choose how the customer paid (card, mobile money…).");

            // Trimmed first, so the length limit and the stored value both ignore surrounding
            // spaces. Exactly ReferenceMax characters passes.
            var reference = manual.Reference?.Trim();
            if (string.IsNullOrEmpty(reference))
                return PosErrors.Of("reference_required", "Enter the slip or transaction reference for this payment.");
            if (reference.Length > ReferenceMax)
                return PosErrors.Of("reference_required", $"Keep the reference under {ReferenceMax} characters.");

            // Rejects more than two decimal places, e.g. 10.005. Both 10.5 and 10.50 pass.
            if (manual.Amount <= 0m || Math.Round(manual.Amount, 2) != manual.Amount)
                return PosErrors.Of("invalid_tender", "Enter a valid amount for each payment.");
            // Checked against the running amount due, so the manual legs together can't exceed the
            // total. On 100.00, card 60.00 then mobile money 50.00 fails on the second, with only
            // 40.00 left.
            if (manual.Amount > due)
                return PosErrors.Of("manual_exceeds_due",
                    "A card or mobile-money payment can't be more than what's due — change is only given in cash.");

            due -= manual.Amount;
            legs.Add(new SettledTender(
                "Manual", manual.PaymentTypeId, manual.PaymentTypeName!.Trim(),
                manual.Amount, AmountTendered: null, ChangeDue: null, Reference: reference));
        }

        // --- 2) Cash: tendered in full, and the part that's kept comes off what's due. ----------
        var cash = 0m;
        // Only Manual and Cash entries are read. A Credit entry's amount plays no part, because
        // credit is recomputed from the shortfall below.
        foreach (var c in tenders.Where(t => t.Kind == "Cash"))
        {
            if (c.Amount < 0m || Math.Round(c.Amount, 2) != c.Amount)
                return PosErrors.Of("invalid_tender", "Enter a valid cash amount.");
            cash += c.Amount;
        }

        var changeDue = 0m;
        if (cash > 0m)
        {
            // Cash entered when the manual legs already cover everything is refused rather than
            // handed back whole as change.
            if (due == 0m)
                return PosErrors.Of("already_covered", "The sale is already paid — clear the cash amount.");

            // Money the sale needs is kept; anything tendered past what's due is change handed back.
            var (kept, change) = SaleMath.CashTender(cash, due);
            due -= kept;
            changeDue = change;
            // This single leg holds the combined cash of every cash entry.
            legs.Add(new SettledTender("Cash", PaymentTypeId: null, "Cash",
                kept, AmountTendered: cash, ChangeDue: change, Reference: null));
        }

        // Anything else the client sent is not a payment type this till knows about — say so rather
        // than discard it silently.
        if (tenders.Any(static t => t.Kind is not ("Cash" or "Manual" or "Credit")))
            return PosErrors.Of("invalid_tender", "Unknown payment kind.");

        // --- 3) Shortfall: open debt, if the business allows it and the cashier ticked it. -----
        // Credit is computed here, never entered — it's whatever's still due after cash + cards.
        var creditAmount = 0m;
        if (due > 0m)
        {
            if (!payRemainderOnCredit)
                return PosErrors.Of("insufficient_payment", $"Still short {due:0.00}.");
            var credit = CreditEligibility.Check(creditSalesEnabled, customer);
            if (!credit.IsSuccess) return credit.Error!;
            // The debt lives in CreditAmount while the leg's Amount stays zero, so PaidTotal
            // leaves it out. On 100.00 with a 30.00 card and no cash, credit is 70.00 and
            // PaidTotal 30.00.
            creditAmount = due;
            legs.Add(new SettledTender(
                "Credit", PaymentTypeId: null, "Credit",
                Amount: 0m, AmountTendered: null, ChangeDue: null, Reference: null));
        }

        // What was actually paid in: the credit leg carries no amount.
        var paidTotal = legs.Sum(static s => s.Amount);

        return new TenderSettlement(legs, paidTotal, changeDue, creditAmount, cash);
    }

    /// <summary>
    /// Round amounts to tap instead of typing the cash tendered — the bill itself, then the next few
    /// round steps above it. At most four amounts; empty when the total isn't positive.
    /// </summary>
    public static IReadOnlyList<decimal> QuickCashAmounts(decimal total)
    {
        if (total <= 0) return [];

        // Distinct, ascending — the bill itself is always the first chip.
        var amounts = new SortedSet<decimal> { total };

        // Step by order of magnitude: a tenth, a half, one, two, five and ten times it.
        var magnitude = (decimal)Math.Pow(10, Math.Max(0, Math.Floor(Math.Log10((double)total))));
        // For 37.40 the magnitude is 10 and the steps 1, 5, 10, 20, 50 give 38, 40, 40, 40, 50, so
        // the chips are 37.40, 38, 40, 50. Below 10 the magnitude stays 1, so 0.50 gives 0.50, 1,
        // 2, 5.
        foreach (var step in new[] { magnitude / 10, magnitude / 2, magnitude, magnitude * 2, magnitude * 5, magnitude * 10 })
        {
            // This only applies when the magnitude is 1, i.e. totals below 10, where a tenth and a
            // half would be fractional.
            if (step < 1) continue;          // no steps smaller than one unit of currency
            var next = Math.Ceiling(total / step) * step;
            // A total already on a step adds nothing, and repeats collapse in the set.
            if (next > total) amounts.Add(next);
            // The set grows by at most one per step, so it never passes four, and the total stays
            // first as the smallest member.
            if (amounts.Count >= 4) break;   // four chips is plenty
        }

        return [.. amounts.Take(4)];
    }
}
