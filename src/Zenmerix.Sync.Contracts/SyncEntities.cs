namespace Zenmerix.Sync.Contracts;

/// <summary>
/// The deliverable sync entity names. The pull verb streams these per tenant.
/// </summary>
public static class SyncEntities
{
    /// <summary>
    /// Exact wire names. paymentType and vatRate are camelCase, so compare them case-sensitively.
    /// </summary>
    public const string Item = "item";
    public const string Category = "category";
    public const string Customer = "customer";
    public const string PaymentType = "paymentType";
    public const string Currency = "currency";
    public const string VatRate = "vatRate";
    public const string Company = "company";
    public const string Cashier = "cashier";

    /// <summary>The tenant settings singleton — one row per tenant, keyed by the
    /// tenant id.</summary>
    public const string Settings = "settings";
}
