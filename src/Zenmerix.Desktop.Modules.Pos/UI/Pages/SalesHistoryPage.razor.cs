/*
 * Blazor page that lists the sales in a chosen local-day window, filtered by search text and sync
 * state, with a day summary and a detail and receipt pane for one selected sale. Every refresh
 * goes through LoadAsync, which recomputes the UTC bounds, refetches list and summary, and
 * re-selects any open sale so its detail stays current. Range chips, the debounced search box, the
 * state filter and the sync coordinator's StatusChanged event all trigger it. Reprints use the
 * receipt built when the sale was selected.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Pos.Application;
using Zenmerix.Desktop.UI.Kit;
using Zenmerix.Desktop.UI.Kit.Components;

namespace Zenmerix.Desktop.Modules.Pos.UI.Pages;

/// <summary>Every sale taken on this till, with what became of each one.</summary>
[Route("/sales")]
public partial class SalesHistoryPage : ComponentBase, IDisposable
{
    private enum Range { Today, Yesterday, Last7Days, Last30Days }

    [Inject] private TimeProvider Time { get; set; } = default!;
    [Inject] private ISyncCoordinator Sync { get; set; } = default!;
    [Inject] private IPosContextProvider ContextProvider { get; set; } = default!;
    [Inject] private IReceiptPrinter Printer { get; set; } = default!;
    [Inject] private IReceiptService Receipts { get; set; } = default!;
    [Inject] private ISalesHistory History { get; set; } = default!;

    private Range _range = Range.Today;
    private string _search = string.Empty;
    private SaleSyncState? _state;
    private IReadOnlyList<SaleSummary>? _sales;
    private SalesDaySummary? _summary;
    private SaleDetail? _selected;
    private Receipt? _receipt;
    private string? _currency;
    private string? _error;
    private bool _printing;
    private CancellationTokenSource? _pending;

    protected override async Task OnInitializedAsync()
    {
        PosContext context = await ContextProvider.GetAsync();
        _currency = context.CurrencyCode;
        Sync.StatusChanged += OnSyncStatusChanged;
        await LoadAsync();
    }

    private static string RangeLabel(Range r) => r switch
    {
        Range.Today => "Today",
        Range.Yesterday => "Yesterday",
        Range.Last7Days => "7 days",
        _ => "30 days",
    };

    /// <summary>The local-day window the chips describe, as UTC instants for the store.</summary>
    private (DateTime FromUtc, DateTime ToUtc) Bounds()
    {
        TimeZoneInfo zone = Time.LocalTimeZone;
        // The current instant is shifted into the provider's zone before taking the date, so
        // "today" follows the store's calendar, not UTC.
        DateTime now = TimeZoneInfo.ConvertTimeFromUtc(Time.GetUtcNow().UtcDateTime, zone);
        DateTime today = now.Date;

        (DateTime from, DateTime to) = _range switch
        {
            Range.Today => (today, today.AddDays(1)),
            Range.Yesterday => (today.AddDays(-1), today),
            Range.Last7Days => (today.AddDays(-6), today.AddDays(1)),
            _ => (today.AddDays(-29), today.AddDays(1)),
        };
        // Each end is converted separately, so a DST change inside the window is handled. Example:
        // Last7Days with today the 10th gives local 4th 00:00 to 11th 00:00, seven whole days
        // including today.
        return (ToUtc(from, zone), ToUtc(to, zone));
    }

    /// <summary>
    /// Forcing Unspecified avoids ConvertTimeToUtc throwing when the date came back with Local kind
    /// but the zone is not the machine's local zone.
    /// </summary>
    private static DateTime ToUtc(DateTime local, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone);

    private async Task LoadAsync(CancellationToken ct = default)
    {
        (DateTime from, DateTime to) = Bounds();
        _sales = await History.ListAsync(new SalesQuery(from, to, _search, _state, SalesQuery.MaxTake), ct);
        // The summary ignores search and state, so its totals cover the whole window whatever the
        // filters.
        _summary = await History.GetSummaryAsync(from, to, ct);

        if (_selected is not null)
        {
            // The open sale is re-fetched so its detail and receipt reflect the new data; if it no
            // longer exists, the receipt is cleared too.
            await SelectAsync(_selected.Summary.SaleId);
        }
    }

    private Task SetRangeAsync(Range range)
    {
        _range = range;
        return LoadAsync();
    }

    /// <summary>The search box, debounced: the till-side lookup is over recorded sales.</summary>
    private async Task OnSearchAsync(ChangeEventArgs e)
    {
        _search = e.Value?.ToString() ?? string.Empty;
        // Each keystroke cancels the previous wait, so a load runs only after 200 ms without
        // further typing; a cancelled wait or load is swallowed below.
        _pending?.Cancel();
        CancellationTokenSource cts = _pending = new();
        try
        {
            await Task.Delay(200, cts.Token);
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task OnStateChangedAsync(ChangeEventArgs e)
    {
        // Any value that does not parse as a SaleSyncState, such as an empty one, clears the state
        // filter.
        _state = Enum.TryParse<SaleSyncState>(e.Value?.ToString(), out SaleSyncState state)
            ? state
            : null;
        await LoadAsync();
    }

    private async Task SelectAsync(Guid saleId)
    {
        // Clears a print error left over from the previously selected sale.
        _error = null;
        _selected = await History.GetAsync(saleId);
        _receipt = _selected is null
            ? null
            : await Receipts.BuildAsync(saleId);
    }

    /// <summary>
    /// Enter or Space on a focused row selects it, the same as a click.
    /// </summary>
    private Task OnRowKeyAsync(KeyboardEventArgs e, Guid saleId) =>
        e.Key is "Enter" or " " ? SelectAsync(saleId) : Task.CompletedTask;

    /// <summary>A reprint, either size.</summary>
    private async Task PrintAsync(ReceiptFormat format)
    {
        if (_receipt is null)
        {
            return;
        }

        // The flag is reset in finally, even if the printer call throws.
        _printing = true;
        try
        {
            Zenmerix.Desktop.Core.Results.Result printed = await Printer.PrintAsync(_receipt, format);
            _error = printed.IsSuccess ? null : printed.Error.Message;
        }
        finally
        {
            _printing = false;
        }
    }

    private void OnSyncStatusChanged(object? sender, SyncStatus status) =>
        _ = InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });

    public void Dispose()
    {
        // Unsubscribing stops the coordinator from calling into the page after it is gone;
        // cancelling the pending search stops a late load.
        Sync.StatusChanged -= OnSyncStatusChanged;
        _pending?.Cancel();
    }
}
