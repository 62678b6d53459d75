/*
 * Shows the till's sync state as a live status region: a coloured dot, a label, a tooltip of
 * recent sync times, an optional pending count, an optional link to rejected operations and a Sync
 * now button. OnInitialized copies the coordinator's current SyncStatus and subscribes to
 * StatusChanged. Each event then replaces _status on the renderer's dispatcher and re-renders, and
 * Dispose unsubscribes. Tone, Label, Details and CanSyncNow all read that one snapshot, so every
 * part of the badge changes together.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.UI.Kit;
using Zenmerix.Desktop.UI.Kit.Components;

namespace Zenmerix.Desktop.UI.Components;

/// <summary>The trust surface of the till: one glance says what state the
/// outbox is in. Connectivity is one axis, pending work is another, and a
/// rejection is a red beacon that points at Diagnostics. Manual sync is offered
/// whenever the till is not offline and no sync is running.</summary>
public class SyncStatusBadge : ComponentBase, IDisposable
{
    [Inject] private ISyncCoordinator Sync { get; set; } = null!;
    [Inject] private TimeProvider Time { get; set; } = null!;

    private SyncStatus _status = SyncStatus.Initial;
    /// <summary>
    /// True only while a click's SyncNowAsync is being awaited. It disables the button and keeps
    /// the icon spinning even before the coordinator reports IsSyncing.
    /// </summary>
    private bool _manual;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "sync");
        __builder.AddAttribute(2, "role", "status");
        __builder.AddAttribute(3, "aria-live", "polite");
        __builder.AddAttribute(4, "data-state", _status.Connectivity);

        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "sync-dot sync-" + Tone);
        __builder.AddAttribute(7, "aria-hidden", "true");
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\r\n    ");

        __builder.OpenElement(9, "span");
        __builder.AddAttribute(10, "class", "sync-text");
        __builder.AddAttribute(11, "title", Details);
        __builder.OpenElement(12, "span");
        __builder.AddAttribute(13, "class", "sync-label");
        __builder.AddContent(14, Label);
        __builder.CloseElement();
        // The count appears only when positive. For example, 3 pending adds "· 3 to sync" after
        // the label.
        if (_status.PendingOperations > 0)
        {
            __builder.OpenElement(15, "span");
            __builder.AddAttribute(16, "class", "sync-pending");
            __builder.AddMarkupContent(17, "· ");
            __builder.AddContent(18, _status.PendingOperations);
            __builder.AddContent(19, " to sync");
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // With 2 rejected, the link holds a danger chip reading "2 rejected" and the aria-label "2
        // rejected — open diagnostics". With zero, nothing is rendered.
        if (_status.RejectedOperations > 0)
        {
            __builder.OpenElement(20, "a");
            __builder.AddAttribute(21, "class", "sync-rejected");
            __builder.AddAttribute(22, "href", "diagnostics");
            __builder.AddAttribute(23, "aria-label", $"{_status.RejectedOperations} rejected — open diagnostics");
            __builder.OpenComponent<StatusChip>(24);
            __builder.AddComponentParameter(25, "Tone", ChipTone.Danger);
            __builder.AddAttribute(26, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(27, _status.RejectedOperations);
                __builder2.AddContent(28, " rejected");
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        __builder.OpenElement(29, "button");
        __builder.AddAttribute(30, "type", "button");
        __builder.AddAttribute(31, "class", "btn btn-sm btn-ghost");
        // Only NoInternet blocks a manual sync. ServerUnreachable and unrecognised connectivity still allow
        // a retry.
        __builder.AddAttribute(32, "disabled", !CanSyncNow);
        // The callback is created with this component as its receiver. Blazor therefore re-renders
        // the badge when SyncNowAsync starts awaiting and again when it finishes, and that second
        // render is how the cleared _manual flag reaches the button.
        __builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncNowAsync));
        __builder.AddAttribute(34, "aria-label", "Sync now");
        __builder.OpenComponent<Icon>(35);
        __builder.AddComponentParameter(36, "Name", "refresh");
        __builder.AddComponentParameter(37, "Class", _status.IsSyncing || _manual ? "spin" : null);
        __builder.CloseComponent();
        __builder.AddMarkupContent(38, " Sync now\r\n    ");
        __builder.CloseElement();

        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        _status = Sync.Status;
        Sync.StatusChanged += OnStatusChanged;
    }

    /// <summary>
    /// Becomes the CSS suffix of the dot, e.g. ServerUnreachable gives "sync-dot sync-unreachable".
    /// </summary>
    private string Tone => _status.Connectivity switch
    {
        ConnectivityState.Online      => _status.IsSyncing ? "syncing" : "online",
        ConnectivityState.NoInternet  => "offline",
        ConnectivityState.ServerUnreachable => "unreachable",
        _                             => "unknown",
    };

    /// <summary>
    /// Any connectivity value outside the three named cases reads "Connecting…", which pairs with
    /// the "unknown" dot from Tone.
    /// </summary>
    internal string Label
    {
        get
        {
            switch (_status.Connectivity)
            {
                case ConnectivityState.Online:
                    return _status.IsSyncing ? "Syncing…" : "Online";
                case ConnectivityState.NoInternet:
                    return _status.OfflineSinceUtc is { } since
                        ? "Offline since " + Since(since)
                        : "Offline";
                case ConnectivityState.ServerUnreachable:
                    // ServerUnreachable reuses OfflineSinceUtc as the moment the server started failing.
                    return _status.OfflineSinceUtc is { } failing
                        ? "Server unreachable since " + Since(failing)
                        : "Server unreachable";
                default:
                    return "Connecting…";
            }
        }
    }

    /// <summary>
    /// Builds the tooltip in a fixed order (last push, last pull, oldest pending, last error), one
    /// line per part, adding only the parts that are set. A blank or whitespace-only LastError is
    /// left out. With no parts at all, a fixed explanatory sentence is shown instead.
    /// </summary>
    private string Details
    {
        get
        {
            var lines = new List<string>();
            if (_status.LastSuccessfulPushUtc is { } push)
                lines.Add("Last sent " + LocalTime.DateTimeText(push, Time));
            if (_status.LastSuccessfulPullUtc is { } pull)
                lines.Add("Last updated " + LocalTime.DateTimeText(pull, Time));
            if (_status.OldestPendingAtUtc is { } oldest)
                lines.Add("Oldest waiting since " + LocalTime.DateTimeText(oldest, Time));
            if (!string.IsNullOrWhiteSpace(_status.LastError))
                lines.Add("Last error: " + _status.LastError);
            return lines.Count == 0
                ? "Sales are saved on this till first and sent to the server automatically."
                : string.Join("\n", lines);
        }
    }

    /// <summary>
    /// Besides connectivity, a sync running in the coordinator or started by this badge's own click
    /// keeps the button disabled, so a second click can't start an overlapping call from here.
    /// </summary>
    private bool CanSyncNow =>
        !_manual && !_status.IsSyncing && _status.Connectivity != ConnectivityState.NoInternet;

    /// <remarks>Shows only the time when the moment falls on today's local date,
    /// otherwise date and time, so an outage from yesterday doesn't read as
    /// "since 23:50".</remarks>
    private string Since(DateTime utc)
    {
        var since = LocalTime.ToLocal(utc, Time);
        // Today's date is Time's current UTC passed through the same LocalTime.ToLocal, so both
        // dates are compared in one local zone. An outage that began at 23:50 yesterday shows date
        // and time; one that began at 09:15 today shows only the time.
        var today = LocalTime.ToLocal(Time.GetUtcNow().UtcDateTime, Time).Date;
        return since.Date == today ? LocalTime.Time(utc, Time) : LocalTime.DateTimeText(utc, Time);
    }

    /// <summary>
    /// The finally clears _manual even if SyncNowAsync throws. The exception itself is not caught
    /// here and propagates back to the event callback.
    /// </summary>
    private async Task SyncNowAsync()
    {
        _manual = true;
        try
        {
            await Sync.SyncNowAsync();
        }
        finally
        {
            _manual = false;
        }
    }

    /// <summary>
    /// InvokeAsync applies the new status and calls StateHasChanged on the renderer's dispatcher,
    /// whatever thread raised the event. The returned task is discarded.
    /// </summary>
    private void OnStatusChanged(object? sender, SyncStatus status)
    {
        _ = InvokeAsync(() =>
        {
            _status = status;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Removes the handler so the coordinator stops calling into a component that has been removed.
    /// </summary>
    public void Dispose() => Sync.StatusChanged -= OnStatusChanged;
}
