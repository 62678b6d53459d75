using Zenmerix.Desktop.Modules.Catalog.Application;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Entities;
using Zenmerix.Desktop.Tests.TestSupport;
using static Zenmerix.Desktop.Tests.TestSupport.TillHost;

namespace Zenmerix.Desktop.Tests.Catalog;

public sealed class CatalogTests
{
    private static EntityChange Item(long id, string name, string? code = null, string? barcode = null, string? sku = null,
        long? category = null, bool active = true, decimal price = 1m) =>
        Upsert(SyncEntities.Item, id, new ItemSyncDto
        {
            Id = id, Name = name, Code = code, Barcode = barcode, Sku = sku, CategoryId = category, Active = active, UnitPrice = price,
        });

    private static EntityChange Category(long id, string name) => Upsert(SyncEntities.Category, id, new CategorySyncDto { Id = id, Name = name });

    /// <summary>A catalog pulled into the local database through the module's own handlers.</summary>
    private static async Task<TillHost> StockedAsync()
    {
        var host = await StartAsync();
        await host.ApplyAsync(SyncEntities.Category, 1, Category(10, "Drinks"), Category(11, "Snacks"));
        await host.ApplyAsync(SyncEntities.Item, 1,
            Item(1, "Cola 330ml", code: "COLA-1", barcode: "5449000000996", category: 10),
            Item(2, "Diet Cola", sku: "COLA", category: 10),
            Item(3, "Crisps", code: "CR-1", category: 11),
            Item(4, "Old Cola", code: "OLD-1", category: 10, active: false),
            Item(5, "50% off voucher"));
        return host;
    }

    [Theory]
    [InlineData("", null, "5,1,3,2")]     // everything active, by name; the inactive item is left out
    [InlineData("cola", null, "2,1")]     // exact SKU (any case) first, then the name that starts with it
    [InlineData("", 10L, "1,2")]          // category filter
    [InlineData("0%", null, "5")]         // % is matched literally, not as a wildcard
    public async Task Search_matches_name_code_barcode_and_sku_of_active_items(string text, long? category, string expected)
    {
        await using var host = await StockedAsync();

        var found = await host.Get<ICatalog>().SearchAsync(new CatalogSearch(text, category));

        Assert.Equal(expected, string.Join(",", found.Select(i => i.Id)));
    }

    [Theory]
    [InlineData("COLA-1", 1L)]
    [InlineData("5449000000996\r\n", 1L)] // barcode, with the scanner's trailing Enter
    [InlineData(" cola ", 2L)]            // SKU
    [InlineData("OLD-1", null)]           // inactive items do not scan
    public async Task Scan_finds_the_active_item_by_code_then_barcode_then_sku(string scanned, long? expected)
    {
        await using var host = await StockedAsync();

        var item = await host.Get<ICatalog>().FindByScanCodeAsync(scanned);

        Assert.Equal(expected, item?.Id);
        if (item is not null) Assert.Equal("Drinks", item.CategoryName);
    }

    [Fact]
    public async Task Item_and_category_handlers_apply_delete_and_prune_after_a_complete_snapshot()
    {
        await using var host = await StartAsync();
        await host.ApplyAsync(SyncEntities.Category, 1, Category(10, "Drinks"), Category(11, "Snacks"));
        // Items without a code are stored; a change with a bad id is skipped, the rest applies.
        await host.ApplyAsync(SyncEntities.Item, 1, Item(1, "Cola"), Item(2, "Water"), Item(3, "Crisps"), Item(-1, "Bad"));

        // Generation 2, a complete snapshot: 1 re-priced, 2 deleted, 3 and category 11 not sent.
        await host.ApplyAsync(SyncEntities.Category, 2, Category(10, "Cold drinks"));
        await host.ApplyAsync(SyncEntities.Item, 2, Item(1, "Cola", price: 2.5m), Delete(SyncEntities.Item, 2));
        var catalog = host.Get<ICatalog>();
        var beforePrune = await catalog.GetByIdsAsync([1, 2, 3]);
        await host.PruneAsync(2);

        Assert.Equal([1L, 3L], beforePrune.Keys.Order());
        var items = await catalog.GetByIdsAsync([1, 2, 3]);
        Assert.Equal(2.5m, Assert.Single(items).Value.UnitPrice);
        Assert.Null(items[1].Code);
        Assert.Equal(["Cold drinks"], (await catalog.GetCategoriesAsync()).Select(c => c.Name));
    }
}
