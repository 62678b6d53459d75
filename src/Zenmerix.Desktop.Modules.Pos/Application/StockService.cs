using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.ReferenceData;
using Zenmerix.Desktop.Modules.Catalog.Application;
using Zenmerix.Desktop.Modules.Pos.Domain;
using Zenmerix.Desktop.Modules.Pos.Persistence;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>The `ICatalog`-backed <see cref="IStockService"/>: the server pull plus the
/// not-yet-synced sales overlaid on it, so the counter sees what is genuinely left.</summary>
internal sealed class StockService : IStockService
{
    private readonly ILocalDatabase _db;
    private readonly ICatalog _catalog;
    private readonly IReferenceData _reference;

    public StockService(ILocalDatabase db, ICatalog catalog, IReferenceData reference)
    {
        _db = db;
        _catalog = catalog;
        _reference = reference;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<long, int?>> GetAvailableAsync(
        IEnumerable<long> itemIds, CancellationToken ct = default)
    {
        // Duplicate ids are collapsed so each item is fetched and reported once.
        var ids = itemIds.Distinct().ToList();
        var result = new Dictionary<long, int?>();
        if (ids.Count == 0)
        {
            return result;
        }

        // Physical-stock tracking defaults to on when no settings are present; items unknown to the
        // local catalogue are reported as null.
        var settings = await _reference.GetSettingsAsync(ct);
        var physical = settings?.PhysicalStockEnabled ?? true;
        var items = await _catalog.GetByIdsAsync(ids, ct);

        // Service items carry no stock, so their sales are never looked up.
        var inventory = items.Values.Where(i => !i.IsService).ToList();
        var unsynced = await UnsyncedQuantitiesAsync(inventory, ct);
        foreach (var id in ids)
        {
            result[id] = items.TryGetValue(id, out var item)
                ? StockProjection.Available(item.ServerQuantity, item.IsService,
                    unsynced.GetValueOrDefault(id), physical)
                : null;
        }

        return result;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<StockShortfall>> CheckAsync(Cart cart, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(cart);
        // An empty cart returns no shortfalls without touching the database.
        if (cart.IsEmpty)
        {
            return [];
        }

        var available = await GetAvailableAsync(cart.Lines.Select(l => l.Item.ItemId), ct);
        // Every cart item id was requested, so each key exists; a null value means the item is
        // unknown or untracked.
        return StockProjection.FindShortfalls(cart, available!);
    }

    /// <summary>Sum of line quantities per inventory item over the sales the server has not yet counted:
    /// pending (never sent) and synced sales acknowledged after the item's last pull — a sale acknowledged
    /// at or before that pull is already in the pulled quantity.</summary>
    private async Task<Dictionary<long, int>> UnsyncedQuantitiesAsync(
        IReadOnlyList<CatalogItem> items, CancellationToken ct)
    {
        var totals = new Dictionary<long, int>();
        if (items.Count == 0)
        {
            return totals;
        }

        var ids = items.Select(i => i.Id).ToList();
        // Filtering on the earliest pull keeps the query to one round trip; for example, with
        // pulls at 10:00 and 11:00, a sale acknowledged at 10:30 is fetched for both items but
        // counts only for the first.
        var oldestPull = items.Min(i => i.SyncedAtUtc);
        var syncedAt = items.ToDictionary(i => i.Id, i => i.SyncedAtUtc);
        var rows = await _db.ReadAsync(db => db.Set<LocalSaleLine>()
            .Join(db.Set<LocalSale>(), line => line.SaleId, sale => sale.SaleId, (line, sale) => new { line, sale })
            .Where(x => ids.Contains(x.line.ItemId)
                        && (x.sale.SyncState == SaleSyncState.Pending
                            || ((x.sale.SyncState == SaleSyncState.Synced
                                 || x.sale.SyncState == SaleSyncState.SyncedWithWarnings)
                                && x.sale.AcknowledgedAtUtc > oldestPull)))
            .Select(x => new
            {
                x.line.ItemId, x.line.Quantity, x.sale.SyncState, x.sale.AcknowledgedAtUtc
            })
            .ToListAsync(ct), ct);

        foreach (var row in rows)
        {
            // A row passed the SQL filter against the oldest pull across all items, so it is
            // rechecked against its own item's pull; a sale acknowledged at or before that pull is
            // already in the pulled quantity and must not be subtracted twice.
            var counted = row.SyncState == SaleSyncState.Pending
                          || (row.AcknowledgedAtUtc.HasValue && row.AcknowledgedAtUtc.Value > syncedAt[row.ItemId]);
            if (counted)
            {
                // A missing key reads as zero, so the first line of an item starts its total.
                totals[row.ItemId] = totals.GetValueOrDefault(row.ItemId) + row.Quantity;
            }
        }

        return totals;
    }
}
