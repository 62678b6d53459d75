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

/// <summary>Shared row payload for synced items. The key travels as the change's id.</summary>
public sealed class ItemSyncDto
{
    public long Id { get; set; }
    public string? Code { get; set; }
    public string? Barcode { get; set; }
    public string? Sku { get; set; }
    public string? Name { get; set; }
    public long? CategoryId { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal CostPrice { get; set; }
    public decimal VatPercent { get; set; }
    public bool IsService { get; set; }
    public int Quantity { get; set; }
    public string? ImageUrl { get; set; }
    public bool Active { get; set; } = true;
}

/// <summary>The device's own company, the receipt heading.</summary>
public sealed class CompanySyncDto
{
    public string? Name { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? VatNumber { get; set; }
    public string? LogoUrl { get; set; }
    public string? ReceiptFooter { get; set; }
}

public sealed class PaymentTypeSyncDto
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public sealed class CurrencySyncDto
{
    public long Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Symbol { get; set; }
    public bool IsBase { get; set; }
    public bool IsDefault { get; set; }
}

public sealed class VatRateSyncDto
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Percentage { get; set; }
    public bool IsDefault { get; set; }
}

/// <summary>A POS-eligible cashier of the tenant. Streamed with the user id as the change's id.</summary>
public sealed class CashierSyncDto
{
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? Initials { get; set; }
    public bool HasPin { get; set; }
    public List<string> Permissions { get; set; } = [];
}

public sealed class CustomerSyncDto
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? CompanyName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? LifecycleStatus { get; set; }
    public bool Active { get; set; } = true;
    public bool CreditAllowed { get; set; }
    public bool IsWalkIn { get; set; }
}
