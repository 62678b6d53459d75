/*
 * Shows a support diagnostics page for the till by building the Blazor render tree by hand rather
 * than from markup. OnInitializedAsync takes snapshots of the sync and update status, resolves an
 * optional outbox reader, subscribes to both status-changed events and loads the rejected and
 * recent outbox lists. BuildRenderTree composes a header, three cards and three sections; each
 * part opens its own region, so its sequence numbers can restart at 0. The event handlers move
 * onto the renderer with InvokeAsync before touching fields, and Dispose removes both
 * subscriptions. OpenCard and OpenSection leave elements open, and every caller must close them in
 * order.
 */
namespace Zenmerix.Desktop.UI.Pages;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Application.Updates;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.UI.Kit;
using Zenmerix.Desktop.UI.Kit.Components;
using Zenmerix.Desktop.UI.Shell;
using Zenmerix.Desktop.UI.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// What support wants to see when a till misbehaves: who and where this till is, when it last
/// talked to the server, the effort shown honestly (waiting / rejected / warnings), the operations
/// the server refused for good, and every installed module with its table prefix.
/// </summary>
[Route("/diagnostics")]
public class DiagnosticsPage : ComponentBase, IDisposable
{
    /// <summary>
    /// Emitted as a valueless attribute on every element this page renders, including inside raw
    /// markup strings, so all of them carry the same marker.
    /// </summary>
    private const string Scope = "b-wwmeupbpn9";

    [Inject] private TimeProvider Time { get; set; } = default!;
    /// <summary>
    /// Used only to look up IOutboxReader, which may not be registered; the other dependencies are
    /// injected directly and are required.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;
    /// <summary>
    /// Enumerated again on every render of the modules table.
    /// </summary>
    [Inject] private IEnumerable<IDesktopModule> Modules { get; set; } = default!;
    [Inject] private IAppUpdates Updates { get; set; } = default!;
    [Inject] private IAppInfo AppInfo { get; set; } = default!;
    [Inject] private ISyncCoordinator Sync { get; set; } = default!;
    [Inject] private ShellState Shell { get; set; } = default!;

    /// <summary>
    /// Replaced by the coordinator's snapshot in OnInitializedAsync and then by every StatusChanged
    /// event.
    /// </summary>
    private SyncStatus _status = SyncStatus.Initial;
    /// <summary>
    /// Assigned in OnInitializedAsync before its first await, so it is already set when the first
    /// render happens.
    /// </summary>
    private AppUpdateStatus _updates;
    private bool _checkingUpdates;
    /// <summary>
    /// Null when no outbox reader is registered; the rejected section then shows a notice and the
    /// recent section shows only its heading.
    /// </summary>
    private IOutboxReader? _reader;
    /// <summary>
    /// Null until LoadAsync finishes, which the rejected section shows as a spinner.
    /// </summary>
    private IReadOnlyList<OutboxEntry>? _rejected;
    private IReadOnlyList<OutboxEntry>? _recent;
    /// <summary>
    /// OpId of the one rejected operation whose payload row is open; null when none is open, so
    /// only one row can be open at a time.
    /// </summary>
    private Guid? _expanded;
    /// <summary>
    /// Disables Sync now from the click onward, covering the time before the coordinator reports
    /// IsSyncing.
    /// </summary>
    private bool _syncing;

    protected override async Task OnInitializedAsync()
    {
        // Snapshots are taken before the first await, so the cards have values when Blazor renders
        // during the load.
        _status = Sync.Status;
        _updates = Updates.Status;
        // GetService returns null for an unregistered service instead of throwing, which keeps the
        // outbox sections optional.
        _reader = Services.GetService<IOutboxReader>();
        Sync.StatusChanged += OnStatus;
        Updates.StatusChanged += OnUpdates;
        // Blazor renders once at this await while the lists are still null, then again once it
        // completes.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Without a reader both lists stay null permanently.
        if (_reader is null) return;
        // Up to 100 entries filtered to the Rejected state; the recent list below is a second,
        // sequential query with no state filter and a limit of 50.
        _rejected = await _reader.ListAsync(OutboxState.Rejected, 100);
        _recent = await _reader.ListAsync(null, 50);
    }

    // ----- layout ------------------------------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The title takes sequence numbers 0 and 1, and the page body continues from 2; these
        // numbers are fixed per source position so the diff can match frames between renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Diagnostics · ZENMERIX POS")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page diag");
        builder.AddAttribute(4, Scope);

        // Each part gets one sequence number from this method and opens a region under it, so the
        // numbers inside it never clash with the ones used here.
        BuildHeader(builder, 5);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "diag-grid");
        builder.AddAttribute(8, Scope);
        BuildDeviceCard(builder, 9);
        BuildSyncCard(builder, 10);
        BuildUpdatesCard(builder, 11);
        builder.CloseElement();

        BuildRejectedSection(builder, 12);
        BuildRecentSection(builder, 13);
        BuildModulesSection(builder, 14);

        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "page-header");
        builder.AddAttribute(2, Scope);
        builder.AddMarkupContent(3, $"<div {Scope}><p class=\"eyebrow\" {Scope}>Support</p><h1 class=\"page-title\" {Scope}>Diagnostics</h1></div>");
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        builder.AddAttribute(6, "class", "btn");
        // Disabled while the coordinator reports a sync in progress or while this page's own
        // request is still running.
        builder.AddAttribute(7, "disabled", _status.IsSyncing || _syncing);
        // An EventCallback created with this as the receiver re-renders the page after
        // SyncNowAsync completes.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncNowAsync));
        builder.AddAttribute(9, Scope);
        builder.OpenComponent<Icon>(10);
        builder.AddComponentParameter(11, "Name", "refresh");
        builder.CloseComponent();
        builder.AddContent(12, " Sync now");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void BuildDeviceCard(RenderTreeBuilder builder, int sequence)
    {
        var device = Shell.Device;

        builder.OpenRegion(sequence);
        OpenCard(builder, 0, "diag-device", "This till");
        // Every missing device value falls back to an em dash, so each row is always present.
        AddField(builder, 1, "Device code", device.DeviceCode ?? "—");
        AddField(builder, 2, "Device id", device.DeviceId?.ToString() ?? "—", "diag-mono");
        AddField(builder, 3, "Business", device.TenantName ?? "—");
        AddField(builder, 4, "Server", device.ServerBaseUrl?.ToString() ?? "—", "diag-mono");
        AddField(builder, 5, "Status", Shell.DeviceState);
        AddField(builder, 6, "App version", AppInfo.AppVersion);
        AddField(builder, 7, "Platform", $"{AppInfo.Platform} {AppInfo.OsVersion}");
        AddField(builder, 8, "Computer", AppInfo.MachineName);
        // Sequence 9 is used only when an export path exists; it stays fixed either way, so
        // toggling the row does not shift its siblings.
        if (Shell.DeviceStatus?.UnsyncedExportPath is { } exportPath)
            AddField(builder, 9, "Unsynced export", exportPath, "diag-mono");
        // OpenCard left its region, the section and its dl open. They close here, inner first.
        builder.CloseElement(); // dl
        builder.CloseElement(); // section
        builder.CloseRegion(); // OpenCard's region
        builder.CloseRegion();
    }

    private void BuildSyncCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        OpenCard(builder, 0, "diag-sync", "Sync");
        AddField(builder, 1, "Connection", ConnectivityText, testId: "diag-connectivity");
        AddField(builder, 2, "Syncing now", _status.IsSyncing ? "Yes" : "No");
        AddField(builder, 3, "Waiting to send", _status.PendingOperations);
        AddField(builder, 4, "Oldest waiting", When(_status.OldestPendingAtUtc));
        // The diag-bad class is added only when the count is above zero; a null class makes Blazor
        // leave the attribute out.
        AddField(builder, 5, "Rejected", _status.RejectedOperations, _status.RejectedOperations > 0 ? "diag-bad" : null);
        AddField(builder, 6, "Last sent", When(_status.LastSuccessfulPushUtc));
        AddField(builder, 7, "Last updated", When(_status.LastSuccessfulPullUtc));
        // An empty or whitespace-only error is shown as a dash, the same as a null one.
        AddField(builder, 8, "Last error", string.IsNullOrWhiteSpace(_status.LastError) ? "—" : _status.LastError);
        builder.CloseElement(); // dl
        builder.CloseElement(); // section
        builder.CloseRegion(); // OpenCard's region
        builder.CloseRegion();
    }

    private void BuildUpdatesCard(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        OpenCard(builder, 0, "diag-updates", "Updates");
        AddField(builder, 1, "Version", _updates.CurrentVersion);
        AddField(builder, 2, "Channel", _updates.Channel);
        AddField(builder, 3, "Status", UpdateText, testId: "diag-update-status");
        AddField(builder, 4, "Last checked", When(_updates.LastCheckedUtc));
        if (!string.IsNullOrWhiteSpace(_updates.LastError))
            AddField(builder, 5, "Last problem", _updates.LastError);
        // The list is closed here, earlier than in the other cards, so the action buttons sit
        // inside the section but below the list.
        builder.CloseElement(); // dl

        // No actions at all when the build cannot update itself.
        if (_updates.State != AppUpdateState.NotSupported)
        {
            // The check button is blocked both by this page's own pending call and by updater
            // states that are still working or only waiting for a restart.
            var busy = _checkingUpdates
                || _updates.State is AppUpdateState.Checking or AppUpdateState.Downloading or AppUpdateState.ReadyToRestart;

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "diag-actions");
            builder.AddAttribute(8, Scope);
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "class", "btn");
            builder.AddAttribute(12, "data-testid", "diag-update-check");
            builder.AddAttribute(13, "disabled", busy);
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckUpdatesAsync));
            builder.AddAttribute(15, Scope);
            builder.OpenComponent<Icon>(16);
            builder.AddComponentParameter(17, "Name", "refresh");
            builder.CloseComponent();
            builder.AddContent(18, " Check for updates");
            builder.CloseElement();
            // Rendered with no parameters, after the check button inside the same actions row.
            builder.OpenComponent<UpdateRestartButton>(19);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Only the section and the region remain open from OpenCard, because the dl was already
        // closed above.
        builder.CloseElement(); // section
        builder.CloseRegion(); // OpenCard's region
        builder.CloseRegion();
    }

    private void BuildRejectedSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        OpenSection(builder, 0, "diag-rejected", "Rejected by the server");

        // Four outcomes in order: no reader gives a notice, a list not yet loaded gives a spinner,
        // an empty list gives a message, anything else gives the table.
        if (_reader is null)
        {
            builder.AddMarkupContent(1, $"<p class=\"muted\" {Scope}>Outbox details aren't available in this build.</p>");
        }
        else if (_rejected is null)
        {
            builder.OpenComponent<Spinner>(2);
            builder.CloseComponent();
        }
        else if (_rejected.Count == 0)
        {
            builder.AddMarkupContent(3, $"<p class=\"muted\" {Scope}>Nothing rejected. Every recorded sale and customer was accepted or is still on its way.</p>");
        }
        else
        {
            builder.OpenComponent<InlineAlert>(4);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(alert => alert.AddContent(0,
                "The server permanently refused these. They are kept here (never retried automatically). Note the details and ask an administrator to re-enter them online.")));
            builder.CloseComponent();

            builder.OpenElement(6, "table");
            builder.AddAttribute(7, "class", "table");
            builder.AddAttribute(8, "aria-label", "Rejected operations");
            builder.AddAttribute(9, Scope);
            // TableHead inserts each column string as raw markup, which lets the last header be a
            // screen-reader-only span.
            builder.AddMarkupContent(10, TableHead("#", "What", "When", "Reason", $"<span class=\"sr-only\" {Scope}>Details</span>"));
            builder.OpenElement(11, "tbody");
            builder.AddAttribute(12, Scope);

            foreach (var entry in _rejected)
            {
                var op = entry.Operation;
                // Comparing the nullable field with the OpId is false whenever nothing is
                // expanded.
                var isOpen = _expanded == op.OpId;
                // The server's result message takes priority; the operation's own last error is
                // the fallback.
                var message = entry.ResultMessage ?? op.LastError;

                // Sequence numbers 13–45 repeat on each loop pass; the diff matches rows by their
                // position.
                builder.OpenElement(13, "tr");
                builder.AddAttribute(14, Scope);
                AddCell(builder, 15, op.DeviceSeq);
                AddCell(builder, 16, Describe(op.Type));
                AddCell(builder, 17, LocalTime.DateTimeText(op.OccurredAtUtc, Time));

                builder.OpenElement(18, "td");
                builder.AddAttribute(19, Scope);
                builder.OpenElement(20, "strong");
                builder.AddAttribute(21, Scope);
                // A rejection without a result code still shows a bold label.
                builder.AddContent(22, entry.ResultCode ?? "rejected");
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(message))
                {
                    builder.OpenElement(23, "span");
                    builder.AddAttribute(24, Scope);
                    builder.AddContent(25, " — ");
                    builder.AddContent(26, message);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(27, "td");
                builder.AddAttribute(28, "class", "num");
                builder.AddAttribute(29, Scope);
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "type", "button");
                builder.AddAttribute(32, "class", "btn btn-sm btn-ghost");
                builder.AddAttribute(33, "aria-expanded", isOpen ? "true" : "false");
                // The foreach variable is new on each pass, so each lambda toggles its own row's
                // OpId.
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDetails(op.OpId)));
                builder.AddAttribute(35, Scope);
                builder.AddContent(36, "Details");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement(); // tr

                // The detail row appears only under the expanded entry; colspan 5 spans all five
                // header columns.
                if (isOpen)
                {
                    builder.OpenElement(37, "tr");
                    builder.AddAttribute(38, Scope);
                    builder.OpenElement(39, "td");
                    builder.AddAttribute(40, "colspan", "5");
                    builder.AddAttribute(41, Scope);
                    builder.OpenElement(42, "pre");
                    builder.AddAttribute(43, "class", "diag-pre");
                    builder.AddAttribute(44, Scope);
                    // AddContent encodes the text, so the payload JSON appears literally inside
                    // the pre block.
                    builder.AddContent(45, $"Op {op.OpId} · actor {op.ActorUserId}\r\n{op.PayloadJson}");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement(); // tbody
            builder.CloseElement(); // table
        }

        builder.CloseElement(); // section
        builder.CloseRegion(); // OpenSection's region
        builder.CloseRegion();
    }

    private void BuildRecentSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        OpenSection(builder, 0, "diag-outbox", "Recent operations");

        // Nothing is shown under the heading while loading or when no reader exists; the rejected
        // section already reports both cases.
        if (_reader is not null && _recent is not null)
        {
            if (_recent.Count == 0)
            {
                builder.AddMarkupContent(1, $"<p class=\"muted\" {Scope}>Nothing recorded on this till yet.</p>");
            }
            else
            {
                builder.OpenElement(2, "table");
                builder.AddAttribute(3, "class", "table");
                builder.AddAttribute(4, "aria-label", "Recent operations");
                builder.AddAttribute(5, Scope);
                // Written out inline instead of with TableHead because the Attempts header needs
                // the num class.
                builder.AddMarkupContent(6,
                    $"<thead {Scope}><tr {Scope}><th scope=\"col\" {Scope}>#</th><th scope=\"col\" {Scope}>What</th><th scope=\"col\" {Scope}>When</th><th scope=\"col\" {Scope}>State</th><th scope=\"col\" class=\"num\" {Scope}>Attempts</th><th scope=\"col\" {Scope}>Last error</th></tr></thead>");
                builder.OpenElement(7, "tbody");
                builder.AddAttribute(8, Scope);

                foreach (var entry in _recent)
                {
                    var op = entry.Operation;

                    builder.OpenElement(9, "tr");
                    builder.AddAttribute(10, Scope);
                    AddCell(builder, 11, op.DeviceSeq);
                    AddCell(builder, 12, Describe(op.Type));
                    AddCell(builder, 13, LocalTime.DateTimeText(op.OccurredAtUtc, Time));

                    builder.OpenElement(14, "td");
                    builder.AddAttribute(15, Scope);
                    builder.OpenComponent<OutboxStateChip>(16);
                    builder.AddComponentParameter(17, "State", op.State);
                    // Only the number of warnings goes to the chip, not the warnings themselves.
                    builder.AddComponentParameter(18, "Warnings", entry.Warnings.Count);
                    builder.CloseComponent();
                    builder.CloseElement();

                    AddCell(builder, 19, op.Attempts, "num");
                    // A null last error shows as a dash; unlike the rejected table,
                    // whitespace-only text is shown as it is.
                    AddCell(builder, 20, op.LastError ?? "—");
                    builder.CloseElement();
                }

                builder.CloseElement(); // tbody
                builder.CloseElement(); // table
            }
        }

        builder.CloseElement(); // section
        builder.CloseRegion(); // OpenSection's region
        builder.CloseRegion();
    }

    private void BuildModulesSection(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        OpenSection(builder, 0, "diag-modules", "Modules");

        builder.OpenElement(1, "table");
        builder.AddAttribute(2, "class", "table");
        builder.AddAttribute(3, Scope);
        builder.AddMarkupContent(4, TableHead("Module", "Key", "Tables"));
        builder.OpenElement(5, "tbody");
        builder.AddAttribute(6, Scope);

        // Sorted by Name with ordinal comparison, so the order does not change with the culture.
        foreach (var module in Modules.OrderBy(m => m.Name, StringComparer.Ordinal))
        {
            builder.OpenElement(7, "tr");
            builder.AddAttribute(8, Scope);
            AddCell(builder, 9, module.DisplayName);
            AddCell(builder, 10, module.Name, "diag-mono");
            // The wildcard is appended after the prefix: a prefix of "pos_" is shown as "pos_*".
            AddCell(builder, 11, module.TablePrefix + "*", "diag-mono");
            builder.CloseElement();
        }

        builder.CloseElement(); // tbody
        builder.CloseElement(); // table
        builder.CloseElement(); // section
        builder.CloseRegion(); // OpenSection's region
        builder.CloseRegion();
    }

    /// <summary>
    /// The id is reused by the section's aria-labelledby, which links the heading to its section.
    /// </summary>
    private static string Heading(string id, string title) =>
        $"<h2 id=\"{id}\" class=\"panel-title\" {Scope}>{title}</h2>";

    /// <summary>
    /// For example, ("Module", "Key", "Tables") produces a thead with one row of three th cells,
    /// each with scope col.
    /// </summary>
    private static string TableHead(params string[] columns) =>
        $"<thead {Scope}><tr {Scope}>" + string.Concat(columns.Select(c => $"<th scope=\"col\" {Scope}>{c}</th>")) + "</tr></thead>";

    /// <summary>
    /// Opens a region, a card section and its definition list; the caller closes all three, the
    /// region last.
    /// </summary>
    private static void OpenCard(RenderTreeBuilder builder, int sequence, string id, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card diag-card");
        // Points at the id that Heading gives the h2, so the section is named by its title.
        builder.AddAttribute(2, "aria-labelledby", id);
        builder.AddAttribute(3, Scope);
        builder.AddMarkupContent(4, Heading(id, title));
        // Left open for the caller's AddField calls, which add dt and dd pairs inside it.
        builder.OpenElement(5, "dl");
        builder.AddAttribute(6, "class", "diag-dl");
        builder.AddAttribute(7, Scope);
    }

    /// <summary>
    /// Opens a region and a full-width section with its heading; the caller closes both, the region
    /// last.
    /// </summary>
    private static void OpenSection(RenderTreeBuilder builder, int sequence, string id, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "diag-section");
        builder.AddAttribute(2, "aria-labelledby", id);
        builder.AddAttribute(3, Scope);
        builder.AddMarkupContent(4, Heading(id, title));
    }

    /// <summary>
    /// Takes an object value so numbers such as pending counts render directly; the region keeps
    /// the dt and dd sequence numbers local to each field.
    /// </summary>
    private static void AddField(RenderTreeBuilder builder, int sequence, string term, object? value, string? cssClass = null, string? testId = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "dt");
        builder.AddAttribute(1, Scope);
        builder.AddContent(2, term);
        builder.CloseElement();
        builder.OpenElement(3, "dd");
        // A null class or test id is left out of the output.
        builder.AddAttribute(4, "class", cssClass);
        builder.AddAttribute(5, "data-testid", testId);
        builder.AddAttribute(6, Scope);
        builder.AddContent(7, value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same pattern as AddField: a region with local numbering around a single td.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int sequence, object? value, string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, Scope);
        builder.AddContent(3, value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Clicking the open row again closes it, and clicking another row moves the expansion there;
    /// the EventCallback then re-renders.
    /// </summary>
    private void ToggleDetails(Guid opId) => _expanded = _expanded == opId ? null : opId;

    // ----- presentation ------------------------------------------------------------------------

    private string ConnectivityText => _status.Connectivity switch
    {
        ConnectivityState.Online => "Online",
        ConnectivityState.NoInternet => _status.OfflineSinceUtc is { } off
            ? $"No internet since {LocalTime.DateTimeText(off, Time)}" : "No internet",
        ConnectivityState.ServerUnreachable => _status.OfflineSinceUtc is { } down
            ? $"Server unreachable since {LocalTime.DateTimeText(down, Time)}" : "Server unreachable",
        _ => "Checking…",
    };

    /// <summary>
    /// Null times become a dash; the others are formatted through LocalTime with the injected
    /// clock.
    /// </summary>
    private string When(DateTime? utc) => utc is { } u ? LocalTime.DateTimeText(u, Time) : "—";

    /// <summary>
    /// Maps the two known operation types to labels and shows any other type as its raw string, so
    /// "customer.create.v1" becomes "New customer".
    /// </summary>
    internal static string Describe(string type) => type switch
    {
        "pos.sale.v1" => "Sale",
        "customer.create.v1" => "New customer",
        _ => type,
    };

    private async Task SyncNowAsync()
    {
        // Set before the await so the re-render during the call already shows the button disabled.
        _syncing = true;
        // The lists are reloaded after the sync so the tables show its result; finally clears the
        // flag even when the sync throws, and the exception still propagates.
        try { await Sync.SyncNowAsync(); await LoadAsync(); }
        finally { _syncing = false; }
    }

    /// <summary>
    /// InvokeAsync moves the work onto the renderer's context before fields change; every sync
    /// status change also re-queries both outbox lists before re-rendering.
    /// </summary>
    private void OnStatus(object? sender, SyncStatus status) =>
        InvokeAsync(async () => { _status = status; await LoadAsync(); StateHasChanged(); });

    // ----- app updates --------------------------------------------------------------------------

    private string UpdateText => _updates.State switch
    {
        AppUpdateState.NotSupported => "Automatic updates are off in this build",
        AppUpdateState.Checking => "Checking…",
        AppUpdateState.UpToDate => "Up to date",
        AppUpdateState.Downloading => $"Downloading {_updates.AvailableVersion} ({_updates.DownloadPercent ?? 0}%)",
        AppUpdateState.ReadyToRestart => $"Version {_updates.AvailableVersion} is ready — restart to install",
        _ => _updates.LastError is null ? "Not checked yet" : "Couldn't check (will retry)",
    };

    /// <summary>
    /// Unlike OnStatus, the update check refreshes no outbox data.
    /// </summary>
    private async Task CheckUpdatesAsync()
    {
        _checkingUpdates = true;
        // The returned status replaces the snapshot; StatusChanged events arriving through
        // OnUpdates can overwrite it again.
        try { _updates = await Updates.CheckNowAsync(); }
        finally { _checkingUpdates = false; }
    }

    /// <summary>
    /// Only the update snapshot is replaced, followed by a re-render; nothing is reloaded.
    /// </summary>
    private void OnUpdates(object? sender, AppUpdateStatus status) =>
        InvokeAsync(() => { _updates = status; StateHasChanged(); });

    /// <summary>
    /// The services keep the page's handlers until they are removed here; otherwise they would keep
    /// calling into the disposed page and hold a reference to it.
    /// </summary>
    public void Dispose()
    {
        Sync.StatusChanged -= OnStatus;
        Updates.StatusChanged -= OnUpdates;
    }
}
