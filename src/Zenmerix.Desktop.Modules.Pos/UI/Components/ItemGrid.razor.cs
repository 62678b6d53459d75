using Microsoft.AspNetCore.Components;
using Zenmerix.Desktop.Modules.Catalog.Application;
using Zenmerix.Desktop.Modules.Pos.Application;
using Zenmerix.Desktop.UI.Kit;
using Zenmerix.Desktop.UI.Kit.Components;

namespace Zenmerix.Desktop.Modules.Pos.UI.Components;

/// <summary>
/// The sellable catalog: category chips plus a dense tile grid, filtered by the host's search
/// text.
/// Loading is debounced 150 ms so a fast scan or super-typing doesn't hammer the database, and a stale
/// search is cancelled by the next one. The text itself is owned by the parent.
/// </summary>
public partial class ItemGrid
{
	private IReadOnlyList<CatalogCategory> _categories = Array.Empty<CatalogCategory>();
	private IReadOnlyList<CatalogItem>? _items;
	private IReadOnlyDictionary<long, int?> _available = new Dictionary<long, int?>();
	private long? _categoryId;
	private int _lastRefresh = -1;
	private string? _lastText;
	private CancellationTokenSource? _pending;

	[Parameter] public string CurrencyCode { get; set; } = "";
	[Parameter] public EventCallback<CatalogItem> OnPick { get; set; }
	[Parameter] public bool Disabled { get; set; }
	[Parameter] public string SearchText { get; set; } = "";

	/// <summary>Bumped by the host after a sale or a sync, to re-run the search against fresher data.</summary>
	[Parameter] public int RefreshToken { get; set; }

	[Inject] private IStockService Stock { get; set; } = null!;
	[Inject] private ICatalog Catalog { get; set; } = null!;

	protected override async Task OnInitializedAsync()
	{
		_categories = await Catalog.GetCategoriesAsync();
	}

	protected override async Task OnParametersSetAsync()
	{
		// Runs only when the search text or refresh token changed; other parameter updates such as
		// Disabled don't re-query.
		if (SearchText == _lastText && RefreshToken == _lastRefresh) return;
		// Only a changed search text is debounced; the first load and refresh-only loads query at
		// once.
		var immediate = _lastText is null || SearchText == _lastText;   // a first or refresh load skips the debounce
		// A sale just moved stock, so its tile count is stale.
		if (RefreshToken != _lastRefresh && _lastRefresh >= 0) _categories = await Catalog.GetCategoriesAsync();
		_lastText = SearchText;
		_lastRefresh = RefreshToken;
		await LoadAsync(immediate);
	}

	private async Task SelectCategoryAsync(long? id)
	{
		_categoryId = id;
		await LoadAsync(immediate: true);
	}

	private async Task LoadAsync(bool immediate)
	{
		// Each load cancels the one before, so only the latest search can write _items and
		// _available.
		_pending?.Cancel();
		var cts = _pending = new CancellationTokenSource();
		try
		{
			if (!immediate) await Task.Delay(150, cts.Token);
			var items = await Catalog.SearchAsync(new CatalogSearch(SearchText, _categoryId, CatalogSearch.DefaultTake), cts.Token);
			var available = await Stock.GetAvailableAsync(items.Select(i => i.Id), cts.Token);
			// Checked after both awaits because a newer search may cancel after the last awaited
			// call completes, which would leave stale results.
			if (cts.IsCancellationRequested) return;
			_items = items;
			_available = available;
		}
		catch (OperationCanceledException) { /* a newer search arrived */ }
	}

	private static string StockLabel(CatalogItem item, int? available, bool forScreenReader)
	{
		// Services and items with no stock entry show no count at all.
		if (item.IsService || available is null) return forScreenReader ? "" : "";
		if (available <= 0) return forScreenReader ? ", out of stock" : "Out";
		return forScreenReader ? $", {available} in stock" : $"{available} left";
	}
}
