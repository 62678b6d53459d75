/*
 * Answers catalog reads against the local database, each running inside a callback passed to
 * db.ReadAsync. Searches and scan lookups see only active items, while lookups by id see every
 * item. Each item read fetches its rows first, then resolves their category names in one follow-up
 * query through CategoryNamesAsync, and ToModel merges both into CatalogItem values. Categories
 * themselves are listed sorted by name.
 */
using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Modules.Catalog.Domain;
using Zenmerix.Desktop.Modules.Catalog.Persistence;

namespace Zenmerix.Desktop.Modules.Catalog.Application;

/// <summary>The catalog's read-side service over the local database.</summary>
internal sealed class CatalogService(ILocalDatabase db) : ICatalog
{
    public Task<IReadOnlyList<CatalogItem>> SearchAsync(CatalogSearch query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The limit is clamped to 1..MaxTake, so a Take of 0 or less becomes 1 and 500 becomes
        // 200.
        var take = Math.Clamp(query.Take, 1, CatalogSearch.MaxTake);
        var text = ScanCode.Normalize(query.Text);

        return db.ReadAsync<IReadOnlyList<CatalogItem>>(async db =>
        {
            IQueryable<ItemReplica> q = db.Set<ItemReplica>().Where(i => i.Active);
            if (query.CategoryId is { } categoryId) q = q.Where(i => i.CategoryId == categoryId);

            IOrderedQueryable<ItemReplica> ordered;
            // When the normalized text is empty, no text filter applies and results are ordered by
            // name alone.
            if (text.Length > 0)
            {
                // The escaped text is matched with backslash as the LIKE escape character. The
                // contains form finds the text anywhere in a field, and the prefix form only at
                // the start of the name.
                var pattern = ScanCode.EscapeLike(text);
                var contains = $"%{pattern}%";
                var prefix = $"{pattern}%";
                q = q.Where(i => EF.Functions.Like(i.Name, contains, "\\")
                              || (i.Code != null && EF.Functions.Like(i.Code, contains, "\\"))
                              || (i.Barcode != null && EF.Functions.Like(i.Barcode, contains, "\\"))
                              || (i.Sku != null && EF.Functions.Like(i.Sku, contains, "\\")));
                // Rank 0 means the code, barcode or SKU equals the text exactly, rank 1 means the
                // name starts with it, and rank 2 covers any other match. For text "ab", Code "ab"
                // ranks 0, name "abacus" ranks 1 and name "slab" ranks 2.
                ordered = q.OrderBy(i => i.Code == text || i.Barcode == text || i.Sku == text ? 0
                                       : EF.Functions.Like(i.Name, prefix, "\\") ? 1 : 2)
                           .ThenBy(i => i.Name);
            }
            else ordered = q.OrderBy(i => i.Name);

            // The final ordering by Id breaks ties between equal names, so Take cuts a
            // deterministic window. Category names are then fetched only for the rows taken.
            var rows = await ordered.ThenBy(i => i.Id).Take(take).ToListAsync(ct);
            var categories = await CategoryNamesAsync(db, rows, ct);
            return rows.Select(r => ToModel(r, categories)).ToList();
        }, ct);
    }

    public Task<CatalogItem?> FindByScanCodeAsync(string code, CancellationToken ct = default)
    {
        var normalized = ScanCode.Normalize(code);
        // Text that is empty after normalization misses at once, without reading the database.
        if (normalized.Length == 0) return Task.FromResult<CatalogItem?>(null);

        return db.ReadAsync(async db =>
        {
            // These are three separate queries, and each later one runs only when the earlier ones
            // returned null.
            var active = db.Set<ItemReplica>().Where(i => i.Active);
            // Code before barcode before SKU; ties resolve to the lowest id.
            var row = await active.Where(i => i.Code == normalized).OrderBy(i => i.Id)
                                  .FirstOrDefaultAsync(ct)
                   ?? await active.Where(i => i.Barcode == normalized).OrderBy(i => i.Id)
                                  .FirstOrDefaultAsync(ct)
                   ?? await active.Where(i => i.Sku == normalized).OrderBy(i => i.Id)
                                  .FirstOrDefaultAsync(ct);
            if (row is null) return null;

            IReadOnlyDictionary<long, string> categories =
                await CategoryNamesAsync(db, new[] { row }, ct);
            return ToModel(row, categories);
        }, ct);
    }

    public Task<IReadOnlyDictionary<long, CatalogItem>> GetByIdsAsync(
        IEnumerable<long> ids, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Duplicate ids collapse here, and an empty request returns an empty dictionary without a
        // read. Ids with no row are simply absent from the result.
        var wanted = ids.Distinct().ToList();
        if (wanted.Count == 0)
            return Task.FromResult<IReadOnlyDictionary<long, CatalogItem>>(
                new Dictionary<long, CatalogItem>());

        return db.ReadAsync<IReadOnlyDictionary<long, CatalogItem>>(async db =>
        {
            var rows = await db.Set<ItemReplica>().Where(i => wanted.Contains(i.Id)).ToListAsync(ct);
            var categories = await CategoryNamesAsync(db, rows, ct);
            return rows.ToDictionary(r => r.Id, r => ToModel(r, categories));
        }, ct);
    }

    public Task<IReadOnlyList<CatalogCategory>> GetCategoriesAsync(CancellationToken ct = default) =>
        db.ReadAsync<IReadOnlyList<CatalogCategory>>(async db =>
            await db.Set<CategoryReplica>().OrderBy(c => c.Name)
                    .Select(c => new CatalogCategory(c.Id, c.Name)).ToListAsync(ct), ct);

    /// <summary>Resolves the category ids of one result window in a single follow-up query.</summary>
    private static async Task<Dictionary<long, string>> CategoryNamesAsync(
        DbContext db, IReadOnlyCollection<ItemReplica> rows, CancellationToken ct)
    {
        // Rows without a category are skipped. When no ids remain, no query is sent.
        var ids = rows.Where(r => r.CategoryId is not null)
                      .Select(r => r.CategoryId!.Value).Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<long, string>();

        return await db.Set<CategoryReplica>().Where(c => ids.Contains(c.Id))
                       .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
    }

    /// <summary>
    /// The category name is null when the item has no category or its id was not among the
    /// categories fetched.
    /// </summary>
    private static CatalogItem ToModel(ItemReplica r, IReadOnlyDictionary<long, string> categories) => new(
        r.Id, r.Name, r.Code, r.Barcode, r.Sku, r.CategoryId,
        r.CategoryId is { } cid && categories.TryGetValue(cid, out var cname) ? cname : null,
        r.UnitPrice, r.CostPrice, r.VatPercent, r.IsService, r.Quantity,
        r.ImageUrl, r.Active, r.SyncedAtUtc);
}
