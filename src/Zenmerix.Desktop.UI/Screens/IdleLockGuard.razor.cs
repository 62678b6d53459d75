using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Zenmerix.Desktop.Application.Identity;
using Zenmerix.Desktop.UI.Kit.Components;
using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.UI.Screens;

/// <summary>
/// The inactivity guard: after a quiet spell it warns, then locks the session
/// through the auth service.
///
/// The timing is decided by the shell's <see cref="IdleLockTimer"/>; this component
/// only feeds it activity, shows the warning, and asks the auth service to lock.
/// While a lock is already in progress it does not start another one.
/// </summary>
public class IdleLockGuard : ComponentBase, IAsyncDisposable
{
    // Services come from DI; the thresholds are optional overrides.
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private TimeProvider Time { get; set; } = null!;

    [Inject] private IAuthService Auth { get; set; } = null!;

    [Parameter] public TimeSpan? Timeout { get; set; }

    [Parameter] public TimeSpan? Warning { get; set; }

    private IdleLockTimer _timer = null!;
    private IdleEvaluation _eval;
    private ITimer? _tick;
    private ElementReference _stayButton;
    private bool _locking;

    private IJSObjectReference? _module;
    private DotNetObjectReference<IdleLockGuard>? _selfRef;
    private int? _trackId;
    private bool _focusStay;

    protected override void OnInitialized()
    {
        _timer = new IdleLockTimer(Time, Timeout, Warning);
        // Evaluate once up front, so the first render has a phase before the first tick fires.
        _eval = _timer.Evaluate();

        // A one-second tick is enough to catch the boundary.
        _tick = Time.CreateTimer(_ => _ = InvokeAsync(EvaluateAsync), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                // The activity listeners live in the shell's own script module.
                _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Zenmerix.Desktop.UI/shell.js");
                _selfRef = DotNetObjectReference.Create(this);
                _trackId = await _module.InvokeAsync<int>("trackActivity", _selfRef, 1000);
            }
            catch (JSException)
            {
                // The module failed to load; the timer still runs without activity tracking.
            }
            catch (InvalidOperationException)
            {
                // Prerendered: no interactive client yet.
            }
        }

        // Move focus to the warning's button once it has rendered, so the warning
        // can be answered from the keyboard.
        if (_focusStay)
        {
            // The flag is cleared before awaiting, so focus moves once per warning and not on each
            // countdown render.
            _focusStay = false;
            try
            {
                await _stayButton.FocusAsync();
            }
            catch (InvalidOperationException)
            {
                // Prerendered-only: there is no interactive thread for the button.
            }
        }
    }

    // A pointer or keystroke on the page resets the idle window. If a warning or
    // lock phase is showing, evaluate now so the display updates without waiting
    // for the next tick.
    [JSInvokable]
    public Task OnActivity() => InvokeAsync(() =>
    {
        _timer.Activity();
        // While Active, activity only resets the timer. Skipping the render avoids a render for
        // every pointer move or keystroke.
        if (_eval.Phase != IdlePhase.Active)
        {
            _eval = _timer.Evaluate();
            StateHasChanged();
        }
    });

    // The page became visible again — evaluate now rather than waiting for the next tick.
    [JSInvokable]
    public Task OnVisible() => InvokeAsync(EvaluateAsync);

    private void Stay()
    {
        // A click counts as activity. The event callback re-renders afterwards, which removes the
        // warning.
        _timer.Activity();
        _eval = _timer.Evaluate();
    }

    private async Task EvaluateAsync()
    {
        // The phase is captured before re-evaluating, so transitions into and out of the warning
        // can be detected below.
        var previous = _eval.Phase;
        _eval = _timer.Evaluate();

        // Ticks keep arriving every second while LockAsync is awaited, and each can run on the
        // dispatcher in the meantime. The flag keeps them from starting a second lock.
        if (_eval.Phase == IdlePhase.Lock && !_locking)
        {
            _locking = true;
            try
            {
                await Auth.LockAsync();
            }
            finally
            {
                // This is cleared even when LockAsync throws, so a later tick can try the lock
                // again.
                _locking = false;
            }

            // Start a fresh window after locking so the guard does not lock again
            // on every following tick.
            _timer.Activity();
            _eval = _timer.Evaluate();
        }

        if (_eval.Phase == IdlePhase.Warning && previous != IdlePhase.Warning)
        {
            // Focus is requested only on entering the warning. Otherwise every tick would pull
            // focus back to the button.
            _focusStay = true;
        }

        // Active to Active skips rendering, so a quiet page costs nothing per tick. Any other case
        // renders: a phase change, or every tick while the warning is up so the countdown moves
        // (for example 30, 29, 28).
        if (_eval.Phase != previous || previous != IdlePhase.Active)
        {
            StateHasChanged();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_eval.Phase == IdlePhase.Warning)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "idle");
            __builder.AddAttribute(2, "role", "alertdialog");
            __builder.AddAttribute(3, "aria-modal", "true");
            __builder.AddAttribute(4, "aria-labelledby", "idle-title");
            __builder.AddAttribute(5, "aria-describedby", "idle-desc");
            __builder.AddAttribute(6, "b-r3obq9luaf");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "idle-card");
            __builder.AddAttribute(9, "b-r3obq9luaf");
            __builder.OpenElement(10, "h2");
            __builder.AddAttribute(11, "id", "idle-title");
            __builder.AddAttribute(12, "class", "idle-title");
            __builder.AddAttribute(13, "b-r3obq9luaf");
            __builder.OpenComponent<Icon>(14);
            __builder.AddComponentParameter(15, "Name", "clock");
            __builder.CloseComponent();
            __builder.AddContent(16, " Locking soon");
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\r\n            ");
            __builder.OpenElement(18, "p");
            __builder.AddAttribute(19, "id", "idle-desc");
            __builder.AddAttribute(20, "b-r3obq9luaf");
            __builder.AddContent(21, "The till locks in ");
            __builder.OpenElement(22, "strong");
            __builder.AddAttribute(23, "class", "tabular");
            __builder.AddAttribute(24, "data-testid", "idle-seconds");
            __builder.AddAttribute(25, "b-r3obq9luaf");
            __builder.AddContent(26, _eval.SecondsLeft);
            __builder.CloseElement();
            __builder.AddContent(27, " s without activity.");
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\r\n            ");
            __builder.OpenElement(29, "button");
            __builder.AddAttribute(30, "type", "button");
            __builder.AddAttribute(31, "class", "btn btn-primary btn-lg btn-block");
            __builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Stay));
            __builder.AddAttribute(33, "b-r3obq9luaf");
            __builder.AddElementReferenceCapture(34, __value => _stayButton = __value);
            __builder.AddContent(35, "Stay signed in");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The tick is stopped first, so no further evaluations get queued while the script side is
        // torn down.
        _tick?.Dispose();

        if (_module is not null)
        {
            try
            {
                // Only untrack when tracking actually started. A failed import leaves no id.
                if (_trackId is { } id)
                {
                    await _module.InvokeVoidAsync("untrackActivity", id);
                }

                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // The circuit is gone; the listeners went with it.
            }
            catch (JSException)
            {
                // The module could not be reached; nothing left to release.
            }
        }

        // The reference is released last, after the listeners that call back through it have been
        // removed.
        _selfRef?.Dispose();
    }
}
