/*
 * Reads locally stored sales for three views: a filtered list, the detail of one sale, and totals
 * over a time window. Each read runs inside the database's read callback. The list and detail
 * paths both map rows through ToSummary, which uses TenderSummary. The detail path also decodes
 * the stored warnings JSON. Filters run in the query, while summaries and window totals are
 * computed in memory on the loaded rows.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Modules.Pos.Domain;
using Zenmerix.Desktop.Modules.Pos.Persistence;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// Local-only read model over stored sales. Reads that load lines and tenders
/// use split queries to avoid the lines×tenders cartesian explosion.
/// </summary>
internal sealed class SalesHistory : ISalesHistory
{
    private readonly ILocalDatabase _db;

    public SalesHistory(ILocalDatabase db)
    {
        _db = db;
    }

    public Task<IReadOnlyList<SaleSummary>> ListAsync(SalesQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Out-of-range page sizes are clamped rather than rejected: Take 0 becomes 1, and anything
        // above MaxTake becomes MaxTake.
        var take = Math.Clamp(query.Take, 1, SalesQuery.MaxTake);
        var search = query.Search?.Trim();

        return _db.ReadAsync<IReadOnlyList<SaleSummary>>(async db =>
        {
            IQueryable<LocalSale> sales = db.Set<LocalSale>().AsQueryable();

            // The start bound is inclusive and the end bound is exclusive, so adjacent windows
            // sharing a boundary never count the same sale twice.
            if (query.FromUtc is { } from)
                sales = sales.Where(s => s.OccurredAtUtc >= from);

            if (query.ToUtc is { } to)
                sales = sales.Where(s => s.OccurredAtUtc < to);

            if (query.State is { } state)
                sales = sales.Where(s => s.SyncState == state);

            // A search that is blank after trimming adds no filter. Otherwise "10%" becomes the
            // pattern "%10\%%", so the percent sign is matched literally via the backslash escape.
            // Null invoice numbers and customer names are skipped explicitly.
            if (!string.IsNullOrEmpty(search))
            {
                var pattern = $"%{EscapeLike(search)}%";
                sales = sales.Where(s =>
                    EF.Functions.Like(s.ReceiptNo, pattern, "\\")
                    || (s.InvoiceNo != null && EF.Functions.Like(s.InvoiceNo, pattern, "\\"))
                    || (s.CustomerName != null && EF.Functions.Like(s.CustomerName, pattern, "\\")));
            }

            // ReceiptSeq breaks ties between sales with the same timestamp, which keeps the order
            // stable. Take limits the number of sales rather than joined rows. Lines and tenders
            // are loaded because ToSummary sums line quantities and builds the tender text.
            var rows = await sales
                .OrderByDescending(s => s.OccurredAtUtc)
                .ThenByDescending(s => s.ReceiptSeq)
                .Take(take)
                .Include(s => s.Lines)
                .Include(s => s.Tenders)
                .AsSplitQuery()
                .ToListAsync(ct);

            return rows.Select(ToSummary).ToList();
        }, ct);
    }

    public Task<SaleDetail?> GetAsync(Guid saleId, CancellationToken ct = default)
    {
        return _db.ReadAsync<SaleDetail?>(async db =>
        {
            var sale = await db.Set<LocalSale>()
                .Include(s => s.Lines)
                .Include(s => s.Tenders)
                .AsSplitQuery()
                .FirstOrDefaultAsync(s => s.SaleId == saleId, ct);

            if (sale is null)
                return null;

            // Lines and tenders are ordered by Position here because included collections come
            // back in no guaranteed order.
            var lines = sale.Lines
                .OrderBy(l => l.Position)
                .Select(l => new SaleLineDetail(
                    ItemId: l.ItemId,
                    ItemName: l.ItemName,
                    Quantity: l.Quantity,
                    UnitPrice: l.UnitPrice,
                    ListUnitPrice: l.ListUnitPrice,
                    VatPercent: l.VatPercent,
                    DiscountPercent: l.DiscountPercent,
                    Discount: l.Discount,
                    Vat: l.Vat,
                    LineTotal: l.LineTotal))
                .ToList();

            var tenders = sale.Tenders
                .OrderBy(t => t.Position)
                .Select(t => new SaleTenderDetail(
                    Kind: t.Kind,
                    PaymentTypeId: t.PaymentTypeId,
                    ModeOfPayment: t.ModeOfPayment,
                    Amount: t.Amount,
                    AmountTendered: t.AmountTendered,
                    ChangeDue: t.ChangeDue,
                    Reference: t.Reference))
                .ToList();

            return new SaleDetail(
                Summary: ToSummary(sale),
                Lines: lines,
                Tenders: tenders,
                SubTotal: sale.SubTotal,
                DiscountTotal: sale.DiscountTotal,
                VatTotal: sale.VatTotal,
                ChangeDue: sale.ChangeDue,
                Note: sale.Note,
                InvoiceId: sale.InvoiceId,
                Warnings: ReadWarnings(sale.WarningsJson),
                RejectionCode: sale.RejectionCode,
                OperationId: sale.OpId,
                CurrencyId: sale.CurrencyId);
        }, ct);
    }

    public Task<SalesDaySummary> GetSummaryAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        return _db.ReadAsync<SalesDaySummary>(async db =>
        {
            // Only GrandTotal and SyncState are loaded; counting and summing happen in memory.
            var rows = await db.Set<LocalSale>()
                .Where(s => s.OccurredAtUtc >= fromUtc && s.OccurredAtUtc < toUtc)
                .Select(s => new { s.GrandTotal, s.SyncState })
                .ToListAsync(ct);

            // Rejected sales are left out of SaleCount and GrandTotal but still counted in
            // RejectedCount. Pending and warning counts are taken over all rows in the window.
            var nonRejected = rows.Where(r => r.SyncState != SaleSyncState.Rejected).ToList();

            return new SalesDaySummary(
                SaleCount: nonRejected.Count,
                GrandTotal: nonRejected.Sum(r => r.GrandTotal),
                PendingCount: rows.Count(r => r.SyncState == SaleSyncState.Pending),
                RejectedCount: rows.Count(r => r.SyncState == SaleSyncState.Rejected),
                WarningCount: rows.Count(r => r.SyncState == SaleSyncState.SyncedWithWarnings));
        }, ct);
    }

    /// <summary>
    /// Blank input and malformed JSON both yield an empty list, and a JSON literal null yields an
    /// empty list too. A bad stored value therefore never breaks the detail read.
    /// </summary>
    internal static IReadOnlyList<SaleWarning> ReadWarnings(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<SaleWarning>();

        try
        {
            return JsonSerializer.Deserialize<List<SaleWarning>>(json) ?? new List<SaleWarning>();
        }
        catch (JsonException)
        {
            return Array.Empty<SaleWarning>();
        }
    }

    /// <summary>
    /// ItemCount is the sum of quantities, not the number of lines: lines with quantities 2 and 3
    /// give 5.
    /// </summary>
    private static SaleSummary ToSummary(LocalSale s) => new(
        SaleId: s.SaleId,
        ReceiptNo: s.ReceiptNo,
        InvoiceNo: s.InvoiceNo,
        OccurredAtUtc: s.OccurredAtUtc,
        CashierName: s.CashierName,
        CustomerName: s.CustomerName,
        ItemCount: s.Lines.Sum(l => l.Quantity),
        GrandTotal: s.GrandTotal,
        PaidTotal: s.PaidTotal,
        CreditAmount: s.CreditAmount,
        TenderSummary: TenderSummary(s.Tenders),
        SyncState: s.SyncState,
        WarningCount: s.WarningCount,
        RejectionMessage: s.RejectionMessage);

    private static string TenderSummary(IEnumerable<LocalSaleTender> tenders)
    {
        // Duplicates collapse case-insensitively, keeping the first spelling in Position order.
        // Tenders "Cash", "cash" and "Card" give "Cash + Card". Credit tenders read "Credit"
        // whatever their mode, and a sale with no tenders shows a dash.
        var parts = tenders
            .OrderBy(t => t.Position)
            .Select(t => t.Kind == "Credit" ? "Credit" : t.ModeOfPayment)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return parts.Count == 0 ? "—" : string.Join(" + ", parts);
    }

    /// <summary>
    /// Backslash is escaped first. Otherwise the backslashes added for % and _ would themselves be
    /// doubled and stop escaping those characters.
    /// </summary>
    private static string EscapeLike(string text)
        => text.Replace("\\", "\\\\", StringComparison.Ordinal)
               .Replace("%", "\\%", StringComparison.Ordinal)
               .Replace("_", "\\_", StringComparison.Ordinal);
}
