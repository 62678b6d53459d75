using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Desktop.Application.ReferenceData;

/// <summary>
/// Public view of synced company reference data, kept in the local
/// encrypted database; the UI consumes only this interface.
/// </summary>
public interface IReferenceData
{
    /// <summary>The device's own company.</summary>
    Task<CompanySyncDto?> GetCompanyAsync(CancellationToken ct = default);

    /// <summary>The tenant's settings snapshot; null while it has not been synced yet.</summary>
    Task<TenantSettingsSyncDto?> GetSettingsAsync(CancellationToken ct = default);

    /// <summary>Payment types.</summary>
    Task<IReadOnlyList<PaymentTypeSyncDto>> GetPaymentTypesAsync(CancellationToken ct = default);

    /// <summary>Currencies.</summary>
    Task<IReadOnlyList<CurrencySyncDto>> GetCurrenciesAsync(CancellationToken ct = default);

    /// <summary>VAT rates.</summary>
    Task<IReadOnlyList<VatRateSyncDto>> GetVatRatesAsync(CancellationToken ct = default);

    /// <summary>Cashiers.</summary>
    Task<IReadOnlyList<CashierSyncDto>> GetCashiersAsync(CancellationToken ct = default);
}
