namespace Zenmerix.Sync.Contracts.Entities;

/// <summary>
/// Shared row payload for synced categories.
/// </summary>
public sealed class CategorySyncDto
{
    /// <summary>
    /// Streamed under SyncEntities.Category. No length or uniqueness rule for Name is set by this
    /// contract.
    /// </summary>
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// The tenant settings singleton a desktop must see the SERVER's values of.
/// One row per tenant; device-pulled, no device may write it.
/// </summary>
public sealed class TenantSettingsSyncDto
{
    /// <summary>The server tenant's name, the receipt heading's origin.</summary>
    public string TenantName { get; set; } = string.Empty;

    /// <summary>Credit sales entitlement. Gates every credit-shaped surface on
    /// both hosts.</summary>
    public bool CreditSalesEnabled { get; set; }

    /// <summary>When false nothing is deducted from stock for sales. Defaults to
    /// true.</summary>
    public bool PhysicalStockEnabled { get; set; } = true;

    /// <summary>Tenant default currency id. Null when unset.</summary>
    public long? DefaultCurrencyId { get; set; }

    /// <summary>Base currency id. Null when unset.</summary>
    public long? BaseCurrencyId { get; set; }

    /// <summary>Walk-in customer id. Null when unset.</summary>
    public long? WalkInCustomerId { get; set; }
}
