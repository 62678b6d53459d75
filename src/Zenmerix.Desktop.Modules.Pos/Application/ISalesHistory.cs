namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// Local sales only: history is the device's own sales, never the cross-site server history.
/// </summary>
public interface ISalesHistory
{
    /// <summary>Sales sliced by <paramref name="query"/>.</summary>
    Task<IReadOnlyList<SaleSummary>> ListAsync(SalesQuery? query, CancellationToken ct = default);

    /// <summary>The full sale for the detail view.</summary>
    Task<SaleDetail> GetAsync(Guid saleId, CancellationToken ct = default);

    /// <summary>The summary figures for the window.</summary>
    Task<SalesDaySummary> GetSummaryAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);
}
