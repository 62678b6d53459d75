namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>Lightweight listing row for a held cart.</summary>
public sealed record HeldCartSummary(
    Guid Id,
    string CashierName,
    DateTime HeldAtUtc,
    string? Label,
    string? CustomerName,
    int ItemCount,
    decimal GrandTotal);
