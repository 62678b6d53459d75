namespace Zenmerix.Desktop.Modules.Catalog.Application;

/// <summary>A branch's local catalog — the inventory items PrimePro replicates down, as they are
/// on this machine right now: searchable offline, never a network call. POS uses it
/// for the product grid and for scan-to-add; the Catalog section uses it as a read-only browser.
/// Resolved from DI by whoever consumes a catalog.</summary>
public interface ICatalog
{
    /// <summary>Items on hand: active, matching the optional text (name, code, barcode, SKU — a
    /// scan is often the <i>barcode</i> of a coded item, so all four are searched) and the
    /// optional category, exact matches first. <see cref="CatalogSearch.Take"/> bounds the
    /// result — the catalog can hold thousands of SKUs and search is per keystroke.</summary>
    /// <param name="query">The search; its text is normalized before matching.</param>
    /// <param name="ct">Cancellation for aborting the read.</param>
    Task<IReadOnlyList<CatalogItem>> SearchAsync(CatalogSearch query, CancellationToken ct = default);

    /// <summary>The active item a scanner read — by <see cref="CatalogItem.Code"/>, then
    /// <see cref="CatalogItem.Barcode"/>, then <see cref="CatalogItem.Sku"/> — or null. Whatever
    /// form the code arrived in (text entry, keyboard-wedge burst, stray whitespace) is
    /// normalized first; empty text is an immediate miss.</summary>
    /// <param name="code">The scanned or typed code; normalized before matching.</param>
    /// <param name="ct">Cancellation for aborting the read.</param>
    Task<CatalogItem?> FindByScanCodeAsync(string code, CancellationToken ct = default);

    /// <summary>Any replicated item — active or not — by id, keyed by id. Unlike the active-only
    /// reads, a transaction line for a since-deactivated item still resolves its name and code,
    /// which matters most for the offline sales queue.</summary>
    /// <param name="ids">The item ids wanted; duplicates collapse, unknown ids simply miss.</param>
    /// <param name="ct">Cancellation for aborting the read.</param>
    Task<IReadOnlyDictionary<long, CatalogItem>> GetByIdsAsync(
        IEnumerable<long> ids, CancellationToken ct = default);

    /// <summary>The replicated category dimension — the product-grid filter's options.</summary>
    /// <param name="ct">Cancellation for aborting the read.</param>
    Task<IReadOnlyList<CatalogCategory>> GetCategoriesAsync(CancellationToken ct = default);
}
