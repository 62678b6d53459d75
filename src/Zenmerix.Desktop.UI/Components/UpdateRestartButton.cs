/*
 * Follows IAppUpdates.Status from OnInitialized onward and renders a button plus a confirmation
 * Dialog only while that status reports IsReadyToRestart. Clicking the button sets _confirm, which
 * opens the dialog. The dialog's restart button runs RestartAsync, which holds _busy for the
 * duration of the call and puts a false result or an exception message into _error for the dialog
 * to show. Close and "Not now" shut the dialog and clear the error, but they do nothing while
 * _busy is set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Zenmerix.Desktop.Application.Updates;
using Zenmerix.Desktop.UI.Kit.Components;

namespace Zenmerix.Desktop.UI.Components;

/// <summary>The way out when an update has been staged but not installed.
/// Shows only while the update is ready to restart, so the top bar stays quiet
/// the rest of the time. One button, one confirm (which names the version and
/// says recorded sales are safe), a spinner while the restart starts, and an
/// inline message on failure. Renders nothing — no container, no element — when
/// it has nothing to say.</summary>
public class UpdateRestartButton : ComponentBase, IDisposable
{
    [Inject] private IAppUpdates Updates { get; set; } = null!;

    /// <summary>Sidebar density: a smaller button that spells out that an update
    /// is ready.</summary>
    [Parameter] public bool Compact { get; set; }

    /// <summary>
    /// Replaced in OnInitialized before the first render, then again by each StatusChanged event.
    /// </summary>
    private AppUpdateStatus _status;
    /// <summary>
    /// Bound to the Dialog's Open parameter. Set by the top button and cleared only by Close.
    /// </summary>
    private bool _confirm;
    /// <summary>
    /// While true, both footer buttons are disabled, the Spinner shows, the Dialog receives Busy
    /// and Close is ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Null hides the InlineAlert. RestartAsync clears it at the start of each attempt, and Close
    /// clears it on dismissal.
    /// </summary>
    private string? _error;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Returning before any frame leaves no markup at all. If the status stops being ready, the
        // dialog disappears along with the button, while _confirm keeps its value.
        if (!_status.IsReadyToRestart)
            return;

        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "class", "btn " + (Compact ? "btn-sm update-ready" : "btn-primary"));
        __builder.AddAttribute(3, "data-testid", "update-ready");
        __builder.AddAttribute(4, "title", "ZENMERIX POS " + _status.AvailableVersion + " is ready. Restart to install it.");
        // The click only flips _confirm. The EventCallback's re-render then passes Open = true to
        // the Dialog.
        __builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirm = true));
        __builder.OpenComponent<Icon>(6);
        __builder.AddComponentParameter(7, "Name", "download");
        __builder.CloseComponent();
        __builder.AddContent(8, " ");
        __builder.AddContent(9, Compact ? "Update ready — restart to install" : "Restart to install");
        __builder.CloseElement();

        __builder.OpenComponent<Dialog>(10);
        __builder.AddComponentParameter(11, "Open", _confirm);
        __builder.AddComponentParameter(12, "Title", "Install ZENMERIX POS " + _status.AvailableVersion + "?");
        // The Dialog's own close request also goes through Close, so a dismissal is ignored while
        // the restart is in progress.
        __builder.AddComponentParameter(13, "OnClose", EventCallback.Factory.Create(this, Close));
        __builder.AddComponentParameter(14, "Size", DialogSize.Small);
        __builder.AddComponentParameter(15, "Busy", _busy);
        __builder.AddAttribute(16, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddMarkupContent(17, "<p>Finish or hold the sale in progress first. ZENMERIX POS will close, install the update and open again.\r\n               Sales already recorded are safe on this till.</p>\r\n            ");
            __builder2.AddMarkupContent(18, "<p class=\"muted\">Not now? It installs by itself the next time ZENMERIX POS starts.</p>");
            if (_error != null)
            {
                __builder2.OpenComponent<InlineAlert>(19);
                __builder2.AddAttribute(20, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(21, _error);
                }));
                __builder2.CloseComponent();
            }
        }));
        __builder.AddAttribute(22, "Footer", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(23, "button");
            __builder2.AddAttribute(24, "type", "button");
            __builder2.AddAttribute(25, "class", "btn");
            __builder2.AddAttribute(26, "disabled", _busy);
            __builder2.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            __builder2.AddContent(28, "Not now");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(29, "\r\n            ");
            __builder2.OpenElement(30, "button");
            __builder2.AddAttribute(31, "type", "button");
            __builder2.AddAttribute(32, "class", "btn btn-primary");
            __builder2.AddAttribute(33, "disabled", _busy);
            __builder2.AddAttribute(34, "data-testid", "update-restart");
            __builder2.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestartAsync));
            if (_busy)
            {
                __builder2.OpenComponent<Spinner>(36);
                __builder2.CloseComponent();
            }
            __builder2.AddMarkupContent(37, " Restart and install\r\n            ");
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        _status = Updates.Status;
        Updates.StatusChanged += OnStatus;
    }

    /// <summary>
    /// InvokeAsync applies the new status and re-renders on the renderer's dispatcher, whichever
    /// thread raised the event.
    /// </summary>
    private void OnStatus(object? sender, AppUpdateStatus status) =>
        _ = InvokeAsync(() =>
        {
            _status = status;
            StateHasChanged();
        });

    private void Close()
    {
        if (_busy) return;
        _confirm = false;
        _error = null;
    }

    /// <summary>
    /// A false result from RestartToUpdateAsync and a thrown exception both end in an error message
    /// while _confirm stays set. The finally clears _busy in every case, so the buttons become
    /// usable again.
    /// </summary>
    private async Task RestartAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            if (!await Updates.RestartToUpdateAsync())
                _error = "The update isn't ready any more. Check for updates on the Diagnostics page.";
        }
        catch (Exception ex)
        {
            _error = "Couldn't start the update: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Unsubscribes so status events no longer reach this component after it is removed.
    /// </summary>
    public void Dispose() => Updates.StatusChanged -= OnStatus;
}
