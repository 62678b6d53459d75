/*
 * Turns a stored sale, its company record and already-resolved currency and device codes into a
 * receipt model. Each line and tender is mapped one to one, company fields pass through and may be
 * null, and totals are copied from the sale and its summary rather than recomputed.
 */
using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// Pure mapping from a stored sale + company + currency into the presentation <see cref="Receipt"/> model.
/// No IO: every input is passed in so the output is deterministic and unit-testable.
/// </summary>
public static class ReceiptBuilder
{
    /// <summary>
    /// Only sale is required; company, currencyCode and deviceCode may each be null and then appear
    /// as null fields on the receipt.
    /// </summary>
    public static Receipt Build(
        SaleDetail sale,
        CompanySyncDto? company,
        string? currencyCode,
        string? deviceCode,
        string? fallbackBusinessName = null)
    {
        ArgumentNullException.ThrowIfNull(sale);

        var summary = sale.Summary;
        var tenders = new List<ReceiptTender>();
        foreach (var tender in sale.Tenders)
        {
            // Kind is matched exactly and case-sensitively. A "Credit" tender shows the summary's
            // CreditAmount, not its own Amount. Any kind other than "Cash" or "Credit" is labelled
            // with its mode of payment and keeps its reference.
            tenders.Add(tender.Kind switch
            {
                "Cash" => new ReceiptTender(
                    Label: "Cash",
                    Amount: tender.Amount,
                    AmountTendered: tender.AmountTendered,
                    ChangeDue: tender.ChangeDue),
                "Credit" => new ReceiptTender(
                    Label: "On credit",
                    Amount: summary.CreditAmount),
                _ => new ReceiptTender(
                    Label: tender.ModeOfPayment,
                    Amount: tender.Amount,
                    Reference: tender.Reference)
            });
        }

        // A blank company name falls back to fallbackBusinessName, and only a null fallback
        // reaches the literal, so an empty fallback is printed as is. A line is flagged as
        // price-overridden whenever it carries a ListUnitPrice.
        return new Receipt(
            CompanyName: string.IsNullOrWhiteSpace(company?.Name) ? (fallbackBusinessName ?? "ZENMERIX") : company!.Name,
            CompanyAddress: company?.Address,
            CompanyPhone: company?.Phone,
            CompanyEmail: company?.Email,
            VatNumber: company?.VatNumber,
            LogoUrl: company?.LogoUrl,
            Footer: company?.ReceiptFooter,
            ReceiptNo: summary.ReceiptNo,
            InvoiceNo: summary.InvoiceNo,
            OccurredAtUtc: summary.OccurredAtUtc,
            CashierName: summary.CashierName,
            CustomerName: summary.CustomerName,
            DeviceCode: deviceCode,
            CurrencyCode: currencyCode,
            Lines: sale.Lines.Select(l => new ReceiptLine(
                ItemName: l.ItemName,
                Quantity: l.Quantity,
                UnitPrice: l.UnitPrice,
                LineTotal: l.LineTotal,
                PriceOverridden: l.ListUnitPrice is not null)).ToList(),
            SubTotal: sale.SubTotal,
            DiscountTotal: sale.DiscountTotal,
            VatTotal: sale.VatTotal,
            GrandTotal: summary.GrandTotal,
            Tenders: tenders,
            PaidTotal: summary.PaidTotal,
            ChangeDue: sale.ChangeDue,
            CreditAmount: summary.CreditAmount,
            SyncState: summary.SyncState,
            Note: sale.Note);
    }
}
