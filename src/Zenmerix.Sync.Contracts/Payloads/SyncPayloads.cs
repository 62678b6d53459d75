using System;
using System.Collections.Generic;

namespace Zenmerix.Sync.Contracts.Payloads;

/// <summary>Operation types this contract version defines.</summary>
public static class OperationTypes
{
    /// <summary>One complete POS sale: header + own-tax lines + tenders.</summary>
    public const string PosSaleV1 = "pos.sale.v1";

    /// <summary>
    /// Type names end in a version suffix. A new shape gets a new name rather than a changed
    /// payload.
    /// </summary>
    public const string CustomerCreateV1 = "customer.create.v1";
}

public static class TenderKinds
{
    public const string Cash = "Cash";
    public const string Manual = "Manual";

    /// <summary>A credit-sale tender: books what was due as the customer's
    /// debt.</summary>
    public const string Credit = "Credit";
}

/// <summary>
/// One complete POS sale payload. <see cref="SaleId"/> is the client-minted
/// stable identity; money fields are base-currency, lines carry their own
/// persisted tax. The server's walk-in customer applies when
/// <see cref="Customer"/> is null.
/// </summary>
public sealed class PosSaleV1
{
    public Guid SaleId { get; set; }

    /// <summary>Receipt no minted by the cashier; the server retains it while
    /// <see cref="SaleId"/> remains the stable identity.</summary>
    public string ReceiptNo { get; set; } = string.Empty;

    /// <summary>Null = walk-in. Otherwise exactly one reference form — a server id,
    /// or the client alias the device records when the customer has no server id
    /// yet.</summary>
    public EntityRef? Customer { get; set; }
    /// <summary>
    /// Money fields are already base currency. These two identify the sale currency and its rate
    /// and take no part in the totals.
    /// </summary>
    public long? CurrencyId { get; set; }
    public decimal? FxRateToBase { get; set; }
    public string? SalesRepUserId { get; set; }
    /// <summary>
    /// These four mirror SaleMath.Totals: SubTotal, DiscountTotal, VatTotal, GrandTotal.
    /// </summary>
    public decimal SubTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal VatTotal { get; set; }
    public decimal GrandTotal { get; set; }
    /// <summary>
    /// PaidTotal and ChangeDue sum the tenders' Amount and ChangeDue sides.
    /// </summary>
    public decimal PaidTotal { get; set; }
    public decimal ChangeDue { get; set; }
    public string? Note { get; set; }
    public List<PosSaleLineV1> Lines { get; set; } = [];
    public List<PosTenderV1> Tenders { get; set; } = [];
}

public sealed class PosSaleLineV1
{
    /// <summary>
    /// Client-minted per line, alongside SaleId.
    /// </summary>
    public Guid LineId { get; set; }

    /// <summary>The item as it was sold.</summary>
    public long ItemId { get; set; }

    /// <summary>Item name frozen at save time.</summary>
    public string ItemName { get; set; } = string.Empty;
    /// <summary>
    /// Whole units only: SaleMath.Line takes an int quantity.
    /// </summary>
    public int Quantity { get; set; }

    /// <summary>Actual unit price at save.</summary>
    public decimal UnitPrice { get; set; }

    /// <summary>Catalog list price at save time.</summary>
    public decimal? ListUnitPrice { get; set; }

    /// <summary>Line's own VAT percentage, persisted per line.</summary>
    public decimal VatPercent { get; set; }

    /// <summary>Line discount percent of the gross, persisted per line.</summary>
    public decimal DiscountPercent { get; set; }

    /// <summary>Final line total (discount already applied) = net + tax.</summary>
    public decimal LineTotal { get; set; }
}

/// <summary>
/// One tender. <see cref="Kind"/> mirrors the payments split: Cash derives
/// payments.amount = min(tendered, due) and payments.change = max(0, tendered −
/// due) from the send-time facts; Credit books the tender FOR the customer.
/// </summary>
public sealed class PosTenderV1
{
    /// <summary>
    /// Client-minted per tender, alongside SaleId and LineId.
    /// </summary>
    public Guid TenderId { get; set; }

    /// <summary>String form of the tender kind — validated against
    /// <see cref="TenderKinds"/>.</summary>
    public string Kind { get; set; } = TenderKinds.Cash;

    /// <summary>
    /// A free-text label kept apart from Kind. It defaults to "Cash" even for non-cash kinds unless
    /// it is set.
    /// </summary>
    public string ModeOfPayment { get; set; } = "Cash";

    /// <summary>Payment type of this tender as it was submitted — required on
    /// Manual and Credit kinds,
    /// null on the
    /// system Cash row.</summary>
    public long? PaymentTypeId { get; set; }

    /// <summary>Base-currency amount the sale settles by this tender.</summary>
    public decimal Amount { get; set; }

    /// <summary>Cash kind only: the money actually tendered (null when it equalled
    /// Amount and no change was given).</summary>
    public decimal? AmountTendered { get; set; }

    /// <summary>
    /// For Cash, the change side of SaleMath.CashTender: tendered 50 on 32.50 due gives Amount
    /// 32.50 and ChangeDue 17.50.
    /// </summary>
    public decimal? ChangeDue { get; set; }

    /// <summary>Tender-level reference for Manual:MOBILE MONEY/BANK CARD
    /// (e.g. transaction number); receipt-facing.</summary>
    public string? Reference { get; set; }
}

/// <summary>
/// A customer created on the till. <see cref="ClientId"/> is the client alias later sales use
/// until the server id is known.
/// </summary>
public sealed class CustomerCreateV1
{
    public Guid ClientId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? CompanyName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
}
