namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>Outcome surfaced to the UI after checkout.</summary>
public sealed record CheckoutResult(
    Guid SaleId,
    string ReceiptNo,
    Guid OperationId,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal ChangeDue,
    decimal CreditAmount);
