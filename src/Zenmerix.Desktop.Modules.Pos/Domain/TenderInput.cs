namespace Zenmerix.Desktop.Modules.Pos.Domain;

/// <summary>
/// One payment line on a sale, as typed at the till. A sale can have several (split tender): any
/// number of card / mobile-money payments on top of the cash tendered.
/// </summary>
/// <param name="Kind"><c>Cash</c> or <c>Manual</c> — <c>Credit</c> is never input, it's computed from the shortfall.</param>
/// <param name="Amount">For a manual payment: the amount (≤ what's still due). For cash: the amount tendered (may exceed what's due — that's change).</param>
/// <param name="PaymentTypeId">For a manual payment: which configured payment type it is. Null for cash.</param>
/// <param name="PaymentTypeName">For a manual payment: the till label shown to the cashier. Null for cash.</param>
/// <param name="Reference">For a manual payment: the slip / transaction reference. Required for a manual payment.</param>
public sealed record TenderInput(string Kind, decimal Amount, long? PaymentTypeId = null, string? PaymentTypeName = null, string? Reference = null)
{
    /// <summary>
    /// Carries no payment type, label or reference. Settle adds every cash entry together into one
    /// cash leg.
    /// </summary>
    public static TenderInput Cash(decimal tendered) => new("Cash", tendered);

    /// <summary>
    /// The reference may be null here. Settle rejects a blank one, so amount and reference are only
    /// checked when settling.
    /// </summary>
    public static TenderInput Manual(long paymentTypeId, string paymentTypeName, decimal amount, string? reference) =>
        new("Manual", amount, paymentTypeId, paymentTypeName, reference);
}

/// <summary>One leg of a settled sale — a <see cref="TenderInput"/> after the rule (and, for cash, the change) has been applied.</summary>
/// <param name="Amount">What the sale actually keeps out of this tender, not what was handed over.</param>
/// <param name="AmountTendered">For cash only: what the customer handed over (≥ <paramref name="Amount"/>). Null otherwise.</param>
/// <param name="ChangeDue">For cash only: <paramref name="AmountTendered"/> − <paramref name="Amount"/>. Null otherwise.</param>
/// <param name="PaymentTypeId">Null for cash and credit.</param>
/// <param name="ModeOfPayment">Display label: <c>Cash</c>, <c>Credit</c>, or the configured payment-type name.</param>
/// <param name="Reference">The slip / transaction reference the cashier entered. Null for cash and credit.</param>
public sealed record SettledTender(
    string Kind, long? PaymentTypeId, string ModeOfPayment, decimal Amount,
    decimal? AmountTendered, decimal? ChangeDue, string? Reference);

/// <summary>The settled breakdown of a sale — what's paid, what's change, what went on credit.</summary>
/// <param name="Tenders">The payment legs in the order settled, ending with a <c>Credit</c> leg if there is a shortfall.</param>
/// <param name="PaidTotal">Sum of the tender amounts — the credit leg carries no amount, so this is what was actually paid.</param>
/// <param name="ChangeDue">Cash handed back.</param>
/// <param name="CreditAmount">The part rung up under credit (zero when fully paid).</param>
/// <param name="CashTendered">The total cash the cashier typed, before change is taken off.</param>
public sealed record TenderSettlement(
    IReadOnlyList<SettledTender> Tenders, decimal PaidTotal, decimal ChangeDue, decimal CreditAmount, decimal CashTendered)
{
    /// <summary>True when some of the sale went on credit rather than being paid in full.</summary>
    public bool IsOnCredit => CreditAmount > 0m;
}

/// <summary>What taking a sale on credit needs to know about who's buying.</summary>
/// <param name="CreditAllowed">Whether the chosen customer may buy on credit.</param>
/// <param name="IsWalkIn"><c>true</c> for the built-in walk-in customer, who can't be a debtor.</param>
public sealed record CreditCustomer(bool IsWalkIn, bool CreditAllowed);

/// <summary>Guards on taking a sale (or part of one, or a return) on credit.</summary>
public static class CreditEligibility
{
    /// <summary>Credit must be enabled, and the customer must be a real, allowed debtor.</summary>
    public static Zenmerix.Desktop.Core.Results.Result Check(bool creditSalesEnabled, CreditCustomer? customer)
    {
        // Checks run in this order and the first failure is the one reported. With credit turned
        // off, that error wins even when no customer was picked.
        if (!creditSalesEnabled) return PosErrors.Of("credit_disabled", "Credit sales are turned off for this business.");
        // Null means no customer was chosen for the sale.
        if (customer is null) return PosErrors.Of("credit_customer_required", "Choose the customer — a sale on credit has to be owed by someone.");
        // Walk-in is tested before the allowed flag, so a walk-in gets its own message whatever
        // that flag says.
        if (customer.IsWalkIn) return PosErrors.Of("credit_walk_in", "The walk-in customer can't buy on credit. Choose a named customer.");
        if (!customer.CreditAllowed) return PosErrors.Of("credit_not_allowed", "This customer can't buy on credit right now.");
        return Zenmerix.Desktop.Core.Results.Result.Ok();
    }
}
