// Stand-in for the company server (not the real server): the shape of seed.json, the data it
// loads at start.
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Server;

public sealed class SeedData
{
    public List<SeedTenant> Tenants { get; set; } = [];
    public List<SeedUser> Users { get; set; } = [];
}

/// <summary>One business with its reference data, in the sync DTO shapes the till pulls.</summary>
public sealed class SeedTenant
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DevicePolicy Policy { get; set; } = new();
    public CompanySyncDto Company { get; set; } = new();
    public TenantSettingsSyncDto Settings { get; set; } = new();
    public List<CategorySyncDto> Categories { get; set; } = [];
    public List<ItemSyncDto> Items { get; set; } = [];
    public List<CustomerSyncDto> Customers { get; set; } = [];
    public List<PaymentTypeSyncDto> PaymentTypes { get; set; } = [];
    public List<CurrencySyncDto> Currencies { get; set; } = [];
    public List<VatRateSyncDto> VatRates { get; set; } = [];
}

/// <summary>A user; the password and PIN are plain here and hashed once loaded.</summary>
public sealed class SeedUser
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? Pin { get; set; }

    /// <summary>Tenant id → the permission names granted in that tenant.</summary>
    public Dictionary<string, List<string>> Permissions { get; set; } = [];
}
