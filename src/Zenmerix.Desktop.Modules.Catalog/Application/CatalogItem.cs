namespace Zenmerix.Desktop.Modules.Catalog.Application;

/// <summary>
/// An item as the till shows and sells it, read from the local replica.
/// <see cref="ServerQuantity"/> is the stock the server last sent; unsynced local sales are not
/// subtracted. <see cref="SyncedAtUtc"/> is when this till applied that value.
/// </summary>
public sealed record CatalogItem(
    long Id,
    string Name,
    string? Code,
    string? Barcode,
    string? Sku,
    long? CategoryId,
    string? CategoryName,
    decimal UnitPrice,
    decimal CostPrice,
    decimal VatPercent,
    bool IsService,
    int ServerQuantity,
    string? ImageUrl,
    bool Active,
    DateTime SyncedAtUtc);

/// <summary>A replicated category: the product-grid filter's option.</summary>
public sealed record CatalogCategory(long Id, string Name);
