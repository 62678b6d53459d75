using Zenmerix.Desktop.Modules.Pos.Domain;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// Everything needed to show one sale: the summary, the lines, the tenders, and the header totals.
/// </summary>
public sealed record SaleDetail(
    SaleSummary Summary,
    IReadOnlyList<SaleLineDetail> Lines,
    IReadOnlyList<SaleTenderDetail> Tenders,
    decimal SubTotal,
    decimal DiscountTotal,
    decimal VatTotal,
    decimal ChangeDue,
    string? Note,
    long? InvoiceId,
    IReadOnlyList<SaleWarning> Warnings,
    string? RejectionCode,
    Guid OperationId,
    long? CurrencyId);
