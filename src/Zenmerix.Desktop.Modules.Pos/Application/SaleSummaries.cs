namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// One row of the sales grid, already resolved to presentation values: the
/// cashier and customer are display names, the tender is a readable summary,
/// and the sync state is the invoice's presentation state.
/// </summary>
public sealed record SaleSummary(
    Guid SaleId,
    string? ReceiptNo,
    string? InvoiceNo,
    DateTime OccurredAtUtc,
    string? CashierName,
    string? CustomerName,
    int ItemCount,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal CreditAmount,
    string? TenderSummary,
    SaleSyncState SyncState,
    int WarningCount,
    string? RejectionMessage);

/// <summary>One sale line, presentation-ready: the item's display name is
/// already resolved alongside its quantities, prices, discount and VAT.</summary>
public sealed record SaleLineDetail(
    long ItemId,
    string? ItemName,
    int Quantity,
    decimal UnitPrice,
    decimal? ListUnitPrice,
    decimal VatPercent,
    decimal DiscountPercent,
    decimal Discount,
    decimal Vat,
    decimal LineTotal);

/// <summary>One tender of a sale, presentation-ready.</summary>
public sealed record SaleTenderDetail(
    string Kind,
    long? PaymentTypeId,
    string? ModeOfPayment,
    decimal Amount,
    decimal? AmountTendered,
    decimal? ChangeDue,
    string? Reference);
