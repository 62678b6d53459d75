/*
 * Builds one standalone HTML string for a receipt by appending, in order, an inline style block,
 * the company identity, meta rows, item lines, totals and tenders, notes and a footer. Receipt
 * text goes through E, which HTML-encodes it and turns null into an empty string. Row writes each
 * two-cell table row and encodes its label only on request. Has decides whether an optional
 * section appears, and treats null, empty and whitespace alike. The format changes only font sizes
 * in the style block, not the layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Modules.Pos.Application;
using Zenmerix.Desktop.Modules.Pos.UI.Components;
using Zenmerix.Desktop.UI.Kit;

namespace Zenmerix.Desktop.Modules.Pos.UI.Printing;

/// <summary>
/// Renders a <see cref="Receipt"/> as a complete standalone HTML document with its
/// styles inline, sized for A4 or thermal paper.
/// </summary>
public static class ReceiptHtml
{
    /// <summary>
    /// The optional time provider is only passed on to LocalTime.DateTimeText for the Date row.
    /// </summary>
    public static string Render(Receipt receipt, ReceiptFormat format, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Any format other than A4 gets the smaller thermal sizes, for example a body font of
        // 8.5pt instead of 11pt.
        var a4 = format == ReceiptFormat.A4;
        var sb = new System.Text.StringBuilder(4096);
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Receipt ").Append(E(receipt.ReceiptNo)).Append("</title><style>")
          .Append("body{margin:0;font-family:-apple-system,'Helvetica Neue',Helvetica,Arial,sans-serif;color:#0a0a0a;font-size:").Append(a4 ? "11pt" : "8.5pt").Append(";}")
          .Append("table{width:100%;border-collapse:collapse;}td{padding:1px 0;vertical-align:top;}")
          .Append("td.r{text-align:right;white-space:nowrap;padding-left:8px;}")
          .Append(".c{text-align:center;}.s{font-size:").Append(a4 ? "9.5pt" : "7.5pt").Append(";color:#3d3d3d;}")
          .Append(".co{font-size:").Append(a4 ? "15pt" : "11pt").Append(";font-weight:700;margin:0 0 2px;}")
          .Append("p{margin:0 0 2px;}.sep{border-top:1px dashed #999;margin:6px 0;}")
          .Append(".hd td{font-size:").Append(a4 ? "8.5pt" : "7pt").Append(";text-transform:uppercase;color:#3d3d3d;border-bottom:1px solid #0a0a0a;padding-bottom:2px;}")
          .Append(".it td{border-bottom:1px solid #eee;padding:3px 0;}.nm{font-weight:600;}")
          .Append(".gt td{border-top:2px solid #0a0a0a;font-weight:700;font-size:").Append(a4 ? "14pt" : "11pt").Append(";padding-top:4px;}")
          .Append(".ch td{font-weight:700;background:#f2f2f2;}")
          .Append(".off{border:1px dashed #0a0a0a;text-align:center;font-weight:700;text-transform:uppercase;margin:6px 0;padding:3px;}")
          .Append(".th{font-weight:600;}")
          .Append("</style></head><body>");

        // Identity
        sb.Append("<div class=\"c\"><p class=\"co\">").Append(E(receipt.CompanyName)).Append("</p>");
        if (Has(receipt.CompanyAddress)) sb.Append("<p class=\"s\">").Append(E(receipt.CompanyAddress)).Append("</p>");
        // Phone and email share one line joined by " · "; with one present there is no separator,
        // and with neither the line is skipped.
        var lineParts = new[] { receipt.CompanyPhone, receipt.CompanyEmail }.Where(Has).Select(E).ToArray();
        if (lineParts.Length > 0) sb.Append("<p class=\"s\">").Append(string.Join(" · ", lineParts)).Append("</p>");
        if (Has(receipt.VatNumber)) sb.Append("<p class=\"s\">VAT/TIN: ").Append(E(receipt.VatNumber)).Append("</p>");
        sb.Append("</div><div class=\"sep\"></div>");

        // Meta
        sb.Append("<table>");
        // The value is passed to Row as raw HTML, so only the receipt number inside the bold tags
        // is encoded, while the fixed label is encoded by Row.
        Row(sb, "Receipt", "<b>" + E(receipt.ReceiptNo) + "</b>", encodeLabel: true);
        if (Has(receipt.InvoiceNo)) Row(sb, "Invoice", "<b>" + E(receipt.InvoiceNo) + "</b>", encodeLabel: true);
        Row(sb, "Date", E(LocalTime.DateTimeText(receipt.OccurredAtUtc, time)), encodeLabel: true);
        Row(sb, "Served by", E(receipt.CashierName), encodeLabel: true);
        if (Has(receipt.CustomerName)) Row(sb, "Customer", E(receipt.CustomerName), encodeLabel: true);
        sb.Append("</table><div style=\"height:6px\"></div>");

        // Items
        sb.Append("<table><tr class=\"hd\"><td>Item</td><td class=\"r\">Total</td></tr>");
        // Each line prints its name, then quantity (invariant culture) × unit price, with a star
        // when the price was overridden; the star is explained by the note added further down.
        foreach (var ln in receipt.Lines)
            sb.Append("<tr class=\"it\"><td><span class=\"nm\">").Append(E(ln.ItemName)).Append("</span><br><span class=\"s\">")
              .Append(ln.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" × ")
              .Append(MoneyFormat.Amount(ln.UnitPrice)).Append(ln.PriceOverridden ? " *" : string.Empty).Append("</span></td><td class=\"r\"><b>")
              .Append(MoneyFormat.Amount(ln.LineTotal)).Append("</b></td></tr>");
        sb.Append("</table>");

        // Totals + payment
        sb.Append("<table style=\"margin-top:4px\">");
        Row(sb, "Subtotal", MoneyFormat.Amount(receipt.SubTotal), encodeLabel: true);
        // The discount row appears only for a positive total; zero or a negative value leaves it
        // out.
        if (receipt.DiscountTotal > 0) Row(sb, "Discount", "−" + MoneyFormat.Amount(receipt.DiscountTotal), encodeLabel: true);
        Row(sb, "VAT", MoneyFormat.Amount(receipt.VatTotal), encodeLabel: true);
        // Only the grand total is formatted with the currency code, and it gets the "gt" class for
        // its heavier top border and larger font.
        Row(sb, "Total", E(MoneyFormat.Format(receipt.GrandTotal, receipt.CurrencyCode)), cls: "gt", encodeLabel: true);
        sb.Append("</table>");
        sb.Append("<table style=\"margin-top:4px\">");
        foreach (var t in receipt.Tenders)
        {
            // The label is encoded piece by piece here, so Row below is called without
            // encodeLabel. Encoding it again would show entities such as "&amp;" on paper.
            var label = Has(t.Reference) ? E(t.Label) + " · " + E(t.Reference) : E(t.Label);
            // The tendered amount is shown when present and falls back to the applied amount
            // otherwise.
            Row(sb, label, MoneyFormat.Amount(t.AmountTendered ?? t.Amount));
        }
        // Change and balance owed are printed only when positive, so a sale paid exactly shows
        // neither row.
        if (receipt.ChangeDue > 0) Row(sb, "Change", MoneyFormat.Amount(receipt.ChangeDue), cls: "ch", encodeLabel: true);
        if (receipt.CreditAmount > 0) Row(sb, "Balance owed", MoneyFormat.Amount(receipt.CreditAmount), encodeLabel: true);
        sb.Append("</table>");

        if (Has(receipt.Note))
            sb.Append("<p class=\"s\" style=\"font-style:italic;margin-top:4px\">").Append(E(receipt.Note)).Append("</p>");
        // The footnote is printed once, and only if at least one line carries the star.
        if (receipt.Lines.Any(l => l.PriceOverridden)) sb.Append("<p class=\"s\">* price adjusted at the till</p>");
        if (receipt.ShowOfflineNote) sb.Append("<div class=\"off\">Offline sale — will sync</div>");

        // Footer
        sb.Append("<div class=\"sep\"></div><div class=\"c\"><p class=\"th\">")
          .Append(E(Has(receipt.Footer) ? receipt.Footer! : "Thank you for shopping with us!")).Append("</p>");
        // The till line is omitted when the device code is blank.
        if (Has(receipt.DeviceCode)) sb.Append("<p class=\"s\">Till ").Append(E(receipt.DeviceCode)).Append("</p>");
        sb.Append("</div></body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// valueHtml is appended unencoded, so callers must encode any receipt text in it; cls is also
    /// written as is and only gets the fixed class names used above.
    /// </summary>
    private static void Row(System.Text.StringBuilder sb, string label, string valueHtml, string? cls = null, bool encodeLabel = false)
    {
        sb.Append("<tr").Append(cls == null ? string.Empty : " class=\"" + cls + "\"").Append("><td>")
          .Append(encodeLabel ? E(label) : label).Append("</td><td class=\"r\">").Append(valueHtml).Append("</td></tr>");
    }

    private static bool Has(string? s) => !string.IsNullOrWhiteSpace(s);
    /// <summary>
    /// Mapping null to an empty string lets optional fields render blank instead of failing inside
    /// the encoder.
    /// </summary>
    private static string E(string? s) => System.Net.WebUtility.HtmlEncode(s ?? string.Empty);
}
