namespace Zenmerix.Desktop.Modules.Pos.Domain;

/// <summary>Minimal catalog representation of an item sold at the till.</summary>
/// <param name="ItemId">Stable cross-device item id.</param>
/// <param name="Name">Product name shown on the till.</param>
/// <param name="Code">SKU/item code.</param>
/// <param name="ListPrice">Unit list price in EGP.</param>
/// <param name="CostPrice">Unit cost in EGP; a price override may not go below it.</param>
/// <param name="VatPercent">VAT rate in percent.</param>
/// <param name="IsService">True for a service with no tracked stock.</param>
public sealed record CartItem(
    long ItemId,
    string Name,
    string Code,
    decimal ListPrice,
    decimal CostPrice,
    decimal VatPercent,
    bool IsService);
