/*
 * Defines catalog replica rows as plain settable properties. ItemReplica.Apply copies an
 * ItemSyncDto onto an item row, trimming text and turning blank optional strings into null; Id is
 * never set by Apply, so the caller must assign the key.
 */
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Desktop.Modules.Catalog.Persistence;

// Catalog replica rows: a local copy of backend data, filled from the sync contract DTOs.
// Pure data carriers — no domain behaviour, no navigation.

internal sealed class ItemReplica : ReplicaRow
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Code { get; set; }
    public string? Barcode { get; set; }
    public string? Sku { get; set; }
    public long? CategoryId { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal CostPrice { get; set; }
    public decimal VatPercent { get; set; }
    public bool IsService { get; set; }
    public int Quantity { get; set; }
    public string? ImageUrl { get; set; }
    public bool Active { get; set; } = true;

    /// <summary>
    /// Overwrites every mapped field, so the row reflects the latest DTO. For example, a Code of "
    /// A1 " becomes "A1" and "   " becomes null.
    /// </summary>
    public void Apply(ItemSyncDto dto)
    {
        Code = Blank(dto.Code);
        Barcode = Blank(dto.Barcode);
        Sku = Blank(dto.Sku);
        // Name is not nullable, so a null DTO name becomes an empty string instead of null.
        Name = dto.Name?.Trim() ?? string.Empty;
        CategoryId = dto.CategoryId;
        UnitPrice = dto.UnitPrice;
        CostPrice = dto.CostPrice;
        VatPercent = dto.VatPercent;
        IsService = dto.IsService;
        Quantity = dto.Quantity;
        ImageUrl = Blank(dto.ImageUrl);
        Active = dto.Active;
    }

    // Normalised to NULL, never ''.
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

internal sealed class CategoryReplica : ReplicaRow
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
