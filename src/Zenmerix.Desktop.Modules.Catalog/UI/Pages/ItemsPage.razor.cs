/*
 * Renders the items page: a search box and category picker above a table of up to 200 catalog
 * items showing price, VAT and server stock, or a spinner or empty-state message instead. Startup
 * loads categories, picks a display currency and runs a first search. Typing triggers a delayed
 * search that each keystroke restarts, while a category change searches at once. Every search goes
 * through LoadAsync, whose counter lets only the most recently started load set the list. A
 * sync-status subscription reloads categories and items whenever a new successful pull time
 * appears, and Dispose removes it.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Zenmerix.Desktop.Application.ReferenceData;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Catalog.Application;
using Zenmerix.Desktop.UI.Kit;
using Zenmerix.Desktop.UI.Kit.Components;

namespace Zenmerix.Desktop.Modules.Catalog.UI.Pages;

[Route("/items")]
public class ItemsPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Passed to the search as its limit and also used to decide when to show the "first 200"
    /// notice.
    /// </summary>
    private const int MaxResults = 200;
    /// <summary>
    /// Added as an attribute name on every element the page emits, including those inside raw
    /// markup strings, so any new element needs it too to match the rest.
    /// </summary>
    private const string Scope = "b-nh7btpmu2a";

    [Inject] private ISyncCoordinator Sync { get; set; } = default!;
    [Inject] private IReferenceData ReferenceData { get; set; } = default!;
    [Inject] private ICatalog Catalog { get; set; } = default!;

    private IReadOnlyList<CatalogCategory> _categories = Array.Empty<CatalogCategory>();
    /// <summary>
    /// Null until the first load finishes, which shows the spinner; an empty list shows the empty
    /// state instead.
    /// </summary>
    private IReadOnlyList<CatalogItem>? _items;
    private string _text = string.Empty;
    /// <summary>
    /// Null means all categories.
    /// </summary>
    private long? _categoryId;
    /// <summary>
    /// Null when no currency could be chosen; the price header then reads just "Price ".
    /// </summary>
    private string? _currency;

    /// <summary>
    /// Token of the latest debounced load; the next keystroke or category pick cancels it, and so
    /// does Dispose.
    /// </summary>
    private CancellationTokenSource? _pending;
    /// <summary>Loads started so far; only the latest one's results are shown.</summary>
    private int _loads;
    /// <summary>
    /// Last successful pull time already acted on, so repeated status events with the same time
    /// cause no reload.
    /// </summary>
    private DateTime? _lastPull;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Items · ZENMERIX POS")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page");
        builder.AddAttribute(6, Scope);
        builder.AddMarkupContent(7,
            $"<header class=\"page-header\" {Scope}><div {Scope}><p class=\"eyebrow\" {Scope}>Catalog</p>" +
            $"<h1 class=\"page-title\" {Scope}>Items</h1></div>" +
            $"<p class=\"muted items-note\" {Scope}>Prices and stock as last synced from the server. Sales on this till that haven't synced yet are not subtracted here.</p></header>");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "items-filters");
        builder.AddAttribute(10, Scope);

        builder.OpenElement(11, "label");
        builder.AddAttribute(12, "class", "field items-search");
        builder.AddAttribute(13, Scope);
        builder.AddMarkupContent(14, $"<span class=\"field-label\" {Scope}>Search</span>");
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "class", "input");
        builder.AddAttribute(17, "type", "search");
        builder.AddAttribute(18, "placeholder", "Name, code, barcode or SKU");
        builder.AddAttribute(19, "aria-label", "Search items");
        // One-way value: the box shows _text, and oninput writes back to it; Blazor re-renders
        // after the handler's task completes.
        builder.AddAttribute(20, "value", _text);
        builder.AddAttribute(21, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTextChanged));
        builder.AddAttribute(22, Scope);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "label");
        builder.AddAttribute(25, "class", "field");
        builder.AddAttribute(26, Scope);
        builder.AddMarkupContent(27, $"<span class=\"field-label\" {Scope}>Category</span>");
        builder.OpenElement(28, "select");
        builder.AddAttribute(29, "class", "select");
        builder.AddAttribute(30, "aria-label", "Category");
        builder.AddAttribute(31, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCategoryChanged));
        builder.AddAttribute(32, Scope);
        builder.OpenElement(33, "option");
        // An empty value, which OnCategoryChanged fails to parse and turns into a null category.
        builder.AddAttribute(34, "value");
        builder.AddAttribute(35, Scope);
        builder.AddContent(36, "All categories");
        builder.CloseElement();
        foreach (var c in _categories)
        {
            builder.OpenElement(37, "option");
            builder.AddAttribute(38, "value", c.Id);
            // Only a matching category gets selected; when _categoryId is null, none does, so the
            // first option, "All categories", stays shown.
            builder.AddAttribute(39, "selected", c.Id == _categoryId);
            builder.AddAttribute(40, Scope);
            builder.AddContent(41, c.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (_items is null)
        {
            builder.OpenComponent<Spinner>(42);
            builder.CloseComponent();
        }
        else if (_items.Count == 0)
        {
            builder.OpenComponent<EmptyState>(43);
            builder.AddComponentParameter(44, "IconName", "box");
            builder.AddComponentParameter(45, "Title", "No items found");
            builder.AddAttribute(46, "ChildContent", (RenderFragment)(content => content.AddContent(47,
                string.IsNullOrWhiteSpace(_text) && _categoryId is null
                    ? "The catalog hasn't synced to this till yet. It downloads automatically when the till is online."
                    : "Try a different search or category.")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(48, "table");
            builder.AddAttribute(49, "class", "table");
            builder.AddAttribute(50, Scope);
            builder.OpenElement(51, "thead");
            builder.AddAttribute(52, Scope);
            builder.OpenElement(53, "tr");
            builder.AddAttribute(54, Scope);
            builder.AddMarkupContent(55, $"<th scope=\"col\" {Scope}>Item</th>");
            builder.AddMarkupContent(56, $"<th scope=\"col\" {Scope}>Code</th>");
            builder.AddMarkupContent(57, $"<th scope=\"col\" {Scope}>Category</th>");
            builder.OpenElement(58, "th");
            builder.AddAttribute(59, "scope", "col");
            builder.AddAttribute(60, "class", "num");
            builder.AddAttribute(61, Scope);
            builder.AddContent(62, "Price ");
            builder.AddContent(63, _currency is null ? null : $"({_currency})");
            builder.CloseElement();
            builder.AddMarkupContent(65, $"<th scope=\"col\" class=\"num\" {Scope}>VAT %</th>");
            builder.AddMarkupContent(66, $"<th scope=\"col\" class=\"num\" {Scope}>On hand</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(68, "tbody");
            builder.AddAttribute(69, Scope);
            foreach (var item in _items)
            {
                builder.OpenElement(70, "tr");
                builder.AddAttribute(71, Scope);

                builder.OpenElement(72, "td");
                builder.AddAttribute(73, "class", "heading");
                builder.AddAttribute(74, Scope);
                builder.AddContent(75, item.Name);
                builder.CloseElement();

                builder.OpenElement(77, "td");
                builder.AddAttribute(78, Scope);
                // Shows the first identifier present, in this order, or a dash when all three are
                // null.
                builder.AddContent(79, item.Code ?? item.Barcode ?? item.Sku ?? "—");
                builder.CloseElement();

                builder.OpenElement(81, "td");
                builder.AddAttribute(82, Scope);
                builder.AddContent(83, item.CategoryName ?? "—");
                builder.CloseElement();

                builder.OpenElement(85, "td");
                builder.AddAttribute(86, "class", "num");
                builder.AddAttribute(87, Scope);
                builder.AddContent(88, MoneyFormat.Amount(item.UnitPrice));
                builder.CloseElement();

                builder.OpenElement(90, "td");
                builder.AddAttribute(91, "class", "num");
                builder.AddAttribute(92, Scope);
                // Invariant culture keeps a dot separator on any machine locale; "0.##" drops
                // trailing zeros, so 20.00 shows "20" and 7.50 shows "7.5".
                builder.AddContent(93, item.VatPercent.ToString("0.##", CultureInfo.InvariantCulture));
                builder.CloseElement();

                builder.OpenElement(95, "td");
                builder.AddAttribute(96, "class", "num");
                builder.AddAttribute(97, Scope);
                // Services carry no stock, so they get a chip rather than a quantity.
                if (item.IsService)
                {
                    builder.OpenComponent<StatusChip>(98);
                    builder.AddComponentParameter(99, "Tone", ChipTone.Info);
                    builder.AddAttribute(100, "ChildContent", (RenderFragment)(chip => chip.AddContent(101, "Service")));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenElement(102, "span");
                    // A quantity of 0 or below, such as 0 or -3, gets the items-out class;
                    // otherwise the null value leaves the attribute off.
                    builder.AddAttribute(103, "class", item.ServerQuantity <= 0 ? "items-out" : null);
                    builder.AddAttribute(104, Scope);
                    builder.AddContent(105, item.ServerQuantity);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Reaching the cap means more matches may exist, so the notice also shows when exactly
            // 200 matched.
            if (_items.Count >= MaxResults)
            {
                builder.OpenElement(106, "p");
                builder.AddAttribute(107, "class", "muted");
                builder.AddAttribute(108, Scope);
                builder.AddContent(109, "Showing the first ");
                builder.AddContent(110, MaxResults);
                builder.AddMarkupContent(111, " matches — refine the search to see more.");
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Re-query over the new mirror as each sync pull lands — and only then, so a till with
        // nothing to pull does not re-query on every status change.
        _lastPull = Sync.Status.LastSuccessfulPullUtc;
        Sync.StatusChanged += OnSyncStatusChanged;

        _categories = await Catalog.GetCategoriesAsync();

        var settings = await ReferenceData.GetSettingsAsync();
        var currencies = await ReferenceData.GetCurrenciesAsync();
        // Prefers the currency named by settings, which may be null; otherwise the one flagged
        // default; if neither exists, the header shows no currency.
        _currency = currencies.FirstOrDefault(c => c.Id == settings?.DefaultCurrencyId)?.Code
                    ?? currencies.FirstOrDefault(c => c.IsDefault)?.Code;

        // Not tied to _pending, so an early keystroke doesn't cancel the first load; a later
        // load's results still win.
        await LoadAsync(CancellationToken.None);
    }

    private async Task OnTextChanged(ChangeEventArgs e)
    {
        // A null value becomes empty text, which the empty-state check treats as no search.
        _text = e.Value?.ToString() ?? string.Empty;
        await DebouncedLoadAsync();
    }

    private async Task OnCategoryChanged(ChangeEventArgs e)
    {
        // The "All categories" option's empty value, or anything non-numeric, fails to parse and
        // clears the filter.
        _categoryId = long.TryParse(e.Value?.ToString(), out var id) ? id : null;
        await DebouncedLoadAsync(immediate: true);
    }

    // Each keystroke cancels the one before it and waits a beat; a category pick is taken
    // straight away, since the person has finished reaching for the control.
    private async Task DebouncedLoadAsync(bool immediate = false)
    {
        _pending?.Cancel();
        // The new source replaces the old one in _pending, so only the latest call can still be
        // cancelled by the next one.
        var cts = _pending = new CancellationTokenSource();
        try
        {
            if (!immediate)
                await Task.Delay(200, cts.Token);
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // Each call takes a new number. For example, if load 3 is still awaiting when load 4
        // starts and then finishes first, load 3 sees 3 != 4 and leaves load 4's list in place.
        var load = ++_loads;
        var items = await Catalog.SearchAsync(new CatalogSearch(_text, _categoryId, MaxResults), ct);
        // A superseded load ends with OperationCanceledException, which DebouncedLoadAsync
        // swallows. An uncancelled load that a later one overtook drops its results.
        ct.ThrowIfCancellationRequested();
        if (load == _loads) _items = items;
    }

    private void OnSyncStatusChanged(object? sender, SyncStatus status)
    {
        // Only a changed pull time counts; other status changes return here.
        if (status.LastSuccessfulPullUtc == _lastPull) return;
        _lastPull = status.LastSuccessfulPullUtc;

        // Runs on the component's dispatcher, where fields and StateHasChanged must be touched;
        // the returned task is not awaited.
        InvokeAsync(async () =>
        {
            _categories = await Catalog.GetCategoriesAsync();
            // Uncancellable, so typing cannot abort the sync refresh, yet it still takes a load
            // number, so a search started after it still wins.
            await LoadAsync(CancellationToken.None);
            StateHasChanged();
        });
    }

    public void Dispose()
    {
        // Unsubscribing stops the coordinator from calling into this page after it is gone;
        // cancelling stops any delayed search waiting to run.
        Sync.StatusChanged -= OnSyncStatusChanged;
        _pending?.Cancel();
    }
}
