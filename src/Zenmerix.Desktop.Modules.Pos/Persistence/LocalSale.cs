using Zenmerix.Desktop.Modules.Pos.Application;

namespace Zenmerix.Desktop.Modules.Pos.Persistence;

/// <summary>
/// A sale the till completed, kept locally whether or not it ever reaches the cloud.
/// </summary>
internal sealed class LocalSale
{
    /// <summary>
    /// The primary key, also carried in the upload payload, so the result handler can find the sale
    /// when the OpId lookup misses.
    /// </summary>
    public Guid SaleId { get; set; }

    public long ReceiptSeq { get; set; }

    public DateTime OccurredAtUtc { get; set; }

    // Customer.
    public long? CustomerServerId { get; set; }
    public Guid? CustomerClientId { get; set; }
    public string? CustomerName { get; set; }

    // Money.
    public long? CurrencyId { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal VatTotal { get; set; }
    public decimal GrandTotal { get; set; }
    /// <summary>
    /// Amounts as recorded at the till. ChangeDue and CreditAmount print on the receipt only when
    /// positive.
    /// </summary>
    public decimal PaidTotal { get; set; }
    public decimal ChangeDue { get; set; }
    public decimal CreditAmount { get; set; }

    public string? Note { get; set; }

    /// <summary>The outbox operation that uploads this sale.</summary>
    public Guid OpId { get; set; }

    /// <summary>
    /// Records that the cashier confirmed selling beyond stock for this sale.
    /// </summary>
    public bool OversellConfirmed { get; set; }

    /// <summary>Upload state, updated when the outbox reports the server's answer.</summary>
    public SaleSyncState SyncState { get; set; }

    /// <summary>The cloud invoice's id and number, set when the outbox acknowledges.</summary>
    public long? InvoiceId { get; set; }
    /// <summary>
    /// Holds at most 64 characters when written by the result handler.
    /// </summary>
    public string? InvoiceNo { get; set; }

    /// <summary>A JSON array of <see cref="SaleWarning"/> the server returned with the acknowledgement.</summary>
    public string? WarningsJson { get; set; }

    /// <summary>The received-warnings count, denormalised from <see cref="WarningsJson"/> at the same
    /// acknowledgement.</summary>
    public int WarningCount { get; set; }

    /// <summary>
    /// Set only for <see cref="SaleSyncState.Rejected"/>, from the code and message
    /// the server answered with.
    /// </summary>
    public string? RejectionCode { get; set; }
    /// <summary>
    /// Holds at most 1000 characters when written by the result handler. RejectionCode holds at
    /// most 64.
    /// </summary>
    public string? RejectionMessage { get; set; }

    /// <summary>
    /// Null until the sale is acknowledged, and reset to null on rejection.
    /// </summary>
    public DateTime? AcknowledgedAtUtc { get; set; }

    /// <summary>
    /// The text printed as the receipt number on the receipt.
    /// </summary>
    public string ReceiptNo { get; set; } = string.Empty;
    public string CashierUserId { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;

    public List<LocalSaleLine> Lines { get; set; } = [];
    public List<LocalSaleTender> Tenders { get; set; } = [];
}

internal sealed class LocalSaleLine
{
    public Guid LineId { get; set; }
    public Guid SaleId { get; set; }

    /// <summary>
    /// The order lines appear in, both on the till and on the receipt.
    /// </summary>
    public int Position { get; set; }

    public long ItemId { get; set; }

    /// <summary>
    /// Snapshotted at sale time rather than joined on <see cref="ItemId"/> at print time, because a
    /// receipt has to keep saying what was sold after the catalog no longer can (an item renamed or
    /// archived later).
    /// </summary>
    public string ItemName { get; set; } = string.Empty;

    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// The price before any till adjustment. It is null when no list price was recorded.
    /// </summary>
    public decimal? ListUnitPrice { get; set; }

    public decimal VatPercent { get; set; }

    public decimal DiscountPercent { get; set; }
    public decimal Discount { get; set; }

    /// <summary>VAT on this line only.</summary>
    public decimal Vat { get; set; }
    /// <summary>
    /// The amount printed in the receipt's Total column for this line.
    /// </summary>
    public decimal LineTotal { get; set; }
}

internal sealed class LocalSaleTender
{
    public Guid TenderId { get; set; }
    public Guid SaleId { get; set; }

    public int Position { get; set; }

    public long? PaymentTypeId { get; set; }

    /// <summary>
    /// Kind is the tender category and ModeOfPayment is the label kept alongside it.
    /// </summary>
    public string Kind { get; set; } = string.Empty;

    public string ModeOfPayment { get; set; } = string.Empty;

    public decimal Amount { get; set; }
    /// <summary>
    /// The cash handed over, kept apart from Amount. The receipt prints this figure when it is
    /// present.
    /// </summary>
    public decimal? AmountTendered { get; set; }
    public decimal? ChangeDue { get; set; }

    /// <summary>
    /// Printed after the tender label, for example a card or transfer reference, when it is not
    /// blank.
    /// </summary>
    public string? Reference { get; set; }
}
