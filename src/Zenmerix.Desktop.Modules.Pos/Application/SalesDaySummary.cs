namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>Aggregate header for the current filter: sale count, summed total, and the pending, rejected and warning counts.</summary>
public sealed record SalesDaySummary(
    int SaleCount,
    decimal GrandTotal,
    int PendingCount,
    int RejectedCount,
    int WarningCount);
