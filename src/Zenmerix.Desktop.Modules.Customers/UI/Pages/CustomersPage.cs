/*
 * Renders the customers page. It has a search box with a 200 ms debounce, a "created on this till"
 * table shown only while the search is blank, and a results table that shows a spinner before the
 * first load. It also has a create dialog whose button appears only when the current session
 * allows it. LoadAsync always re-queries both lists from the directory: at start-up, after a
 * debounced keystroke, after a customer is created, and when a sync status change touches pull
 * time, push time or rejected count. Dispose unsubscribes from sync status and cancels any pending
 * search.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.Modules.Customers.UI.Components;
using Zenmerix.Desktop.UI.Kit.Components;

namespace Zenmerix.Desktop.Modules.Customers.UI.Pages;

[Route("/customers")]
public class CustomersPage : ComponentBase, IDisposable
{
    [Inject] private ISyncCoordinator Sync { get; set; } = default!;
    [Inject] private ICurrentSession Session { get; set; } = default!;
    [Inject] private ICustomerDirectory Directory { get; set; } = default!;

    /// <summary>
    /// Null means the first load has not finished, which shows the spinner. An empty list shows the
    /// empty state instead.
    /// </summary>
    private IReadOnlyList<CustomerSummary>? _results;
    /// <summary>
    /// Starts empty, so the created section stays hidden until a load returns at least one
    /// customer.
    /// </summary>
    private IReadOnlyList<CustomerSummary> _created = Array.Empty<CustomerSummary>();
    private string _text = string.Empty;
    private bool _showCreate;
    /// <summary>
    /// Belongs to the latest keystroke's debounce. The next keystroke and Dispose both cancel it.
    /// </summary>
    private CancellationTokenSource? _pending;
    /// <summary>
    /// The status last seen, compared field by field in OnSyncStatusChanged to decide whether to
    /// reload.
    /// </summary>
    private SyncStatus? _lastStatus;

    /// <summary>
    /// With no current session this is false, so the New customer button is not rendered.
    /// </summary>
    private bool CanCreate => Session.Current?.Has("CustomerInfo") ?? false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent",
            (RenderFragment)(title => title.AddContent(0, "Customers · ZENMERIX POS")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page");
        RenderHeader(builder, 4);
        RenderSearch(builder, 5);
        // A search containing only whitespace counts as blank, so the created section still shows.
        // Any real text hides it and leaves only the matches.
        if (_created.Count > 0 && string.IsNullOrWhiteSpace(_text))
        {
            RenderCreatedSection(builder, 6);
        }
        RenderResultsSection(builder, 7);
        builder.CloseElement();

        // The dialog sits outside the page div and is always rendered; its Open parameter decides
        // whether it shows.
        RenderCreateDialog(builder, 8);
    }

    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "page-header");
        builder.AddMarkupContent(2,
            "<div><p class=\"eyebrow\">Customers</p><h1 class=\"page-title\">Customers</h1></div>");
        if (CanCreate)
        {
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "class", "btn btn-primary");
            // Because the callback is created with this as receiver, the page re-renders after the
            // click, and the dialog then opens.
            builder.AddAttribute(6, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showCreate = true; }));
            builder.OpenComponent<Icon>(7);
            builder.AddComponentParameter(8, "Name", "user-plus");
            builder.CloseComponent();
            builder.AddContent(9, " New customer");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderSearch(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "field cus-search");
        builder.AddMarkupContent(2, "<span class=\"field-label\">Search</span>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "class", "input");
        builder.AddAttribute(5, "type", "search");
        builder.AddAttribute(6, "placeholder", "Name, company, phone or email");
        builder.AddAttribute(7, "aria-label", "Search customers");
        // The value is bound one way. Each input event stores the new text in _text through
        // OnTextChangedAsync.
        builder.AddAttribute(8, "value", _text);
        builder.AddAttribute(9, "oninput",
            EventCallback.Factory.Create<ChangeEventArgs>(this, OnTextChangedAsync));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderCreatedSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cus-section");
        builder.AddAttribute(2, "aria-labelledby", "cus-created");
        builder.AddMarkupContent(3,
            "<h2 id=\"cus-created\" class=\"panel-title\">Created on this till</h2>");
        RenderCustomerTable(builder, 4, _created, showCredit: false);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderResultsSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "cus-section");
        builder.AddAttribute(2, "aria-labelledby", "cus-all");

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, "id", "cus-all");
        builder.AddAttribute(5, "class", "panel-title");
        builder.AddContent(6, string.IsNullOrWhiteSpace(_text) ? "All customers" : "Matches");
        builder.CloseElement();

        if (_results is null)
        {
            builder.OpenComponent<Spinner>(7);
            builder.CloseComponent();
        }
        else if (_results.Count == 0)
        {
            builder.OpenComponent<EmptyState>(8);
            builder.AddComponentParameter(9, "IconName", "users");
            builder.AddComponentParameter(10, "Title", "No customers found");
            // The hint differs by case. A blank search with no rows means nothing has been
            // downloaded yet, while a non-blank one suggests other terms.
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(hint => hint.AddContent(0,
                string.IsNullOrWhiteSpace(_text)
                    ? "Customers download from the server when the till is online."
                    : "Try another name or phone number.")));
            builder.CloseComponent();
        }
        else
        {
            RenderCustomerTable(builder, 12, _results, showCredit: true);
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderCustomerTable(
        RenderTreeBuilder builder, int sequence, IReadOnlyList<CustomerSummary> customers, bool showCredit)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "table");
        // The Credit header is present only when showCredit is true, matching the extra cell added
        // per row below, so columns stay aligned.
        builder.AddMarkupContent(2, showCredit
            ? "<thead><tr><th scope=\"col\">Name</th><th scope=\"col\">Phone</th><th scope=\"col\">Email</th><th scope=\"col\">Credit</th><th scope=\"col\">Status</th></tr></thead>"
            : "<thead><tr><th scope=\"col\">Name</th><th scope=\"col\">Phone</th><th scope=\"col\">Email</th><th scope=\"col\">Status</th></tr></thead>");
        builder.OpenElement(3, "tbody");
        // Rows reuse the same sequence numbers and carry no key, so the diff matches rows to
        // customers by position.
        foreach (var c in customers)
        {
            builder.OpenElement(4, "tr");
            AddCell(builder, 5, c.DisplayName, "heading");
            // A null phone or email is shown as a dash rather than an empty cell.
            AddCell(builder, 6, c.Phone ?? "—");
            AddCell(builder, 7, c.Email ?? "—");
            if (showCredit)
            {
                AddCell(builder, 8, c.CreditAllowed ? "Allowed" : "No");
            }
            builder.OpenElement(9, "td");
            builder.OpenComponent<SyncChip>(10);
            builder.AddComponentParameter(11, nameof(SyncChip.Customer), c);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddCell(RenderTreeBuilder builder, int sequence, string? text, string? cssClass = null)
    {
        // Wrapping the cell in a region lets every caller use fixed inner sequences. The class
        // attribute is simply left out when cssClass is null.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        if (cssClass is not null)
        {
            builder.AddAttribute(1, "class", cssClass);
        }
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderCreateDialog(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<Dialog>(0);
        builder.AddComponentParameter(1, "Open", _showCreate);
        builder.AddComponentParameter(2, "Title", "New customer");
        builder.AddComponentParameter(3, "OnClose",
            EventCallback.Factory.Create(this, () => { _showCreate = false; }));
        builder.AddComponentParameter(4, "FocusOnOpen", false);
        // The form is built only while _showCreate is true, so it leaves the tree on close and a
        // new instance is created each time the dialog opens.
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
        {
            if (_showCreate)
            {
                content.OpenComponent<NewCustomerForm>(0);
                content.AddComponentParameter(1, "OnCreated",
                    EventCallback.Factory.Create<CustomerSummary>(this, OnCreatedAsync));
                content.AddComponentParameter(2, "OnCancel",
                    EventCallback.Factory.Create(this, () => { _showCreate = false; }));
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Blazor renders once before this await finishes, which is when _results is still null and the
    /// spinner shows.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // The current status is captured before subscribing, so the first event is compared
        // against it instead of always forcing a reload.
        _lastStatus = Sync.Status;
        Sync.StatusChanged += OnSyncStatusChanged;
        await LoadAsync(CancellationToken.None);
    }

    /// <summary>Reload when the last successful pull or push time or the number of
    /// rejected operations changes. Other status updates do not re-query the local DB.</summary>
    private void OnSyncStatusChanged(object? sender, SyncStatus status)
    {
        var previous = _lastStatus;
        _lastStatus = status;
        // With no previous status the page always reloads. For example, equal pull and push times
        // but a rejected count going from 2 to 3 reloads, while a change in any other status field
        // returns here.
        if (previous is not null &&
            previous.LastSuccessfulPullUtc == status.LastSuccessfulPullUtc &&
            previous.LastSuccessfulPushUtc == status.LastSuccessfulPushUtc &&
            previous.RejectedOperations == status.RejectedOperations)
            return;

        // The event is not an EventCallback, so the work is marshalled onto the renderer with
        // InvokeAsync and StateHasChanged is called by hand. The returned task is discarded.
        _ = InvokeAsync(async () =>
        {
            await LoadAsync(CancellationToken.None);
            StateHasChanged();
        });
    }

    /// <summary>
    /// Blazor calls this when the page leaves the tree. Unsubscribing stops a later status event
    /// from reloading a removed component.
    /// </summary>
    public void Dispose()
    {
        Sync.StatusChanged -= OnSyncStatusChanged;
        _pending?.Cancel();
    }

    /// <summary>
    /// As an EventCallback target, the page re-renders when this task completes, so new results
    /// show without an explicit StateHasChanged.
    /// </summary>
    private async Task OnTextChangedAsync(ChangeEventArgs e)
    {
        _text = e.Value?.ToString() ?? string.Empty;
        // Each keystroke cancels the previous one's delay. Typing "a" then "ab" within 200 ms runs
        // only the search for "ab".
        _pending?.Cancel();
        var cts = _pending = new CancellationTokenSource();

        try
        {
            await Task.Delay(200, cts.Token);
            await LoadAsync(cts.Token);
        }
        catch (OperationCanceledException) { /* superseded */ }
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // The two queries run in sequence: up to 50 customers created on this till, then a search
        // on the current _text capped at CustomerDirectory.MaxTake. Because _text is read at call
        // time, a reload started by a sync event uses whatever is in the search box then.
        _created = await Directory.ListCreatedOnThisTillAsync(50, ct);
        _results = await Directory.SearchAsync(_text, CustomerDirectory.MaxTake, ct);
    }

    private async Task OnCreatedAsync(CustomerSummary customer)
    {
        // The dialog closes first. The lists are then re-queried rather than updated from the
        // passed summary, so the new customer appears through the created section.
        _showCreate = false;
        await LoadAsync(CancellationToken.None);
    }
}
