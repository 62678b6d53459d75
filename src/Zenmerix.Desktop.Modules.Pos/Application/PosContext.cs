using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// Resolved configuration the POS surface needs: currency + policy flags,
/// manual payment types, and the Walk-in customer.
/// </summary>
public sealed record PosContext(
    string CurrencyCode,
    long? CurrencyId,
    bool CreditSalesEnabled,
    bool PhysicalStockEnabled,
    IReadOnlyList<PaymentTypeSyncDto> ManualPaymentTypes,
    CustomerSummary WalkIn);
