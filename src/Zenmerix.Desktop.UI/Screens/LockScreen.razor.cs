/*
 * Shows a terminal lock screen in two views: a grid of cashier tiles, then a PIN pad for the
 * chosen cashier, unlocking through the auth service. The render tree is built by hand;
 * ScreenFrame wraps a clock header, a body that switches on _selected, and a password-fallback
 * footer. _busy keeps a PIN check, Back and the password button from overlapping, and
 * _lockedUntil, held in UTC, drives the lockout countdown or hard-lock message. A one-second timer
 * and sync status events both marshal onto the renderer through InvokeAsync to redraw, and Dispose
 * unhooks both.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Zenmerix.Desktop.Application.Identity;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.UI.Kit;
using Zenmerix.Desktop.UI.Kit.Components;
using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.UI.Screens;

public class LockScreen : ComponentBase, IDisposable
{
    /// <summary>
    /// Past this much time left, a PIN lockout is shown as a hard lock (sign in with a password
    /// while online) rather than as a countdown.
    /// </summary>
    public static readonly TimeSpan HardLockThreshold = TimeSpan.FromHours(24);

    [Inject] private TimeProvider Time { get; set; } = default!;
    [Inject] private ShellState Shell { get; set; } = default!;
    [Inject] private ISyncCoordinator Sync { get; set; } = default!;
    [Inject] private IAuthService Auth { get; set; } = default!;

    private IReadOnlyList<LockScreenCashier>? _cashiers;
    private LockScreenCashier? _selected;
    private ElementReference[] _tileRefs = Array.Empty<ElementReference>();
    /// <summary>
    /// Index of the tile in the tab order (roving tabindex); moved by focus and arrow keys, and
    /// reset by LoadAsync.
    /// </summary>
    private int _active;

    private string _pin = string.Empty;
    private string? _error;
    /// <summary>
    /// Bumped on every failed submit so PinPad gets a changed value even when the same error text
    /// repeats.
    /// </summary>
    private int _errorVersion;
    private string? _notice;
    private string? _announcement;
    private bool _busy;
    /// <summary>
    /// UTC instant until which the selected cashier's PIN is locked; null when not locked or once
    /// OnTick sees it pass.
    /// </summary>
    private DateTime? _lockedUntil;

    private ConnectivityState _connectivity;
    private ITimer? _clock;

    /// <summary>
    /// Local time is used only for the clock display; every lockout comparison uses UtcNow below.
    /// </summary>
    private DateTime Now => LocalTime.ToLocal(Time.GetUtcNow().UtcDateTime, Time);
    private DateTime UtcNow => Time.GetUtcNow().UtcDateTime;
    private bool IsOffline => _connectivity is ConnectivityState.NoInternet or ConnectivityState.ServerUnreachable;

    private bool LockedOut => _lockedUntil is { } t && t > UtcNow;
    /// <summary>
    /// Example: 30 hours left exceeds the 24-hour threshold and shows the hard-lock message; 10
    /// minutes left shows a countdown.
    /// </summary>
    private bool IsHardLocked => _lockedUntil is { } t && t - UtcNow > HardLockThreshold;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ScreenFrame>(0);
        builder.AddComponentParameter(1, "TitleId", "lock-title");
        builder.AddComponentParameter(2, "Role", "dialog");
        builder.AddComponentParameter(3, "Subtitle", Shell.Device.TenantName);
        builder.AddComponentParameter(4, "MaxWidth", 720);
        builder.AddComponentParameter(5, "Class", "lock");
        builder.AddAttribute(6, "HeaderRight", (RenderFragment)RenderClock);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderBody);
        builder.AddAttribute(8, "Footer", (RenderFragment)RenderFooter);
        builder.CloseComponent();
    }

    private void RenderClock(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "lock-clock");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "lock-time tabular");
        // Invariant culture keeps the clock format and day and month names fixed regardless of the
        // machine's culture settings.
        builder.AddContent(14, Now.ToString("HH:mm", CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "lock-date");
        builder.AddContent(17, Now.ToString("dddd d MMMM", CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        if (_selected is null)
        {
            RenderPicker(builder);
        }
        else
        {
            RenderPin(builder, _selected);
        }

        // The assertive live region is rendered in both views, so announcements set by OnTick or
        // SubmitAsync reach screen readers wherever the user is.
        builder.OpenElement(20, "p");
        builder.AddAttribute(21, "class", "sr-only");
        builder.AddAttribute(22, "aria-live", "assertive");
        builder.AddAttribute(23, "role", "alert");
        builder.AddContent(24, _announcement);
        builder.CloseElement();
    }

    private void RenderPicker(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "lock-intro");
        builder.OpenElement(32, "p");
        builder.AddAttribute(33, "class", "eyebrow lock-eyebrow");
        builder.OpenComponent<Icon>(34);
        builder.AddComponentParameter(35, "Name", "lock");
        builder.AddComponentParameter(36, "Size", 12);
        builder.CloseComponent();
        builder.AddContent(37, " Terminal locked");
        builder.CloseElement();
        builder.OpenElement(38, "h1");
        builder.AddAttribute(39, "id", "lock-title");
        builder.AddAttribute(40, "class", "lock-title");
        builder.AddContent(41, "Who's selling?");
        builder.CloseElement();
        builder.OpenElement(42, "p");
        builder.AddAttribute(43, "class", "muted");
        builder.AddContent(44, "Choose your name, then enter your PIN.");
        builder.CloseElement();
        builder.CloseElement();

        if (IsOffline)
        {
            builder.OpenComponent<InlineAlert>(45);
            builder.AddComponentParameter(46, "Variant", AlertVariant.Warning);
            builder.AddAttribute(47, "ChildContent", Text("Offline: only cashiers who have unlocked online on this till can use their PIN. Everyone else: sign in with a password."));
            builder.CloseComponent();
        }

        // A null list means LoadAsync has not finished yet; an empty list means it finished with
        // no cashiers.
        if (_cashiers is null)
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "lock-loading");
            builder.OpenComponent<Spinner>(50);
            builder.AddComponentParameter(51, "Size", 24);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_cashiers.Count == 0)
        {
            builder.OpenComponent<InlineAlert>(52);
            builder.AddComponentParameter(53, "Variant", AlertVariant.Warning);
            builder.AddAttribute(54, "ChildContent", Text("No one can use this till yet. Give people POS access in Management → People, then sign in with a password."));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "lock-grid");
            builder.AddAttribute(57, "role", "group");
            builder.AddAttribute(58, "aria-label", "Cashiers");
            // Caps the grid at one row of 140px tiles with 12px gaps; for 3 cashiers that is 3*140
            // + 2*12 = 444px. The count is at least 1 in this branch.
            builder.AddAttribute(59, "style", $"max-width: {_cashiers.Count * 140 + (_cashiers.Count - 1) * 12}px");
            for (var i = 0; i < _cashiers.Count; i++)
            {
                // The for-loop variable is shared across iterations, so each tile's handlers
                // capture this per-iteration copy instead.
                var index = i;
                var c = _cashiers[i];
                builder.OpenElement(60, "button");
                builder.AddAttribute(61, "type", "button");
                // Muted tiles stay clickable; Choose then sets a notice explaining why the PIN
                // can't be used.
                builder.AddAttribute(62, "class", "lock-tile " + (TileDisabled(c) ? "is-muted" : null));
                // Only the active tile is tabbable; the others are reached with arrow keys through
                // OnTileKeyAsync.
                builder.AddAttribute(63, "tabindex", index == _active ? 0 : -1);
                builder.AddAttribute(64, "aria-label", TileLabel(c));
                builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(c)));
                builder.AddAttribute(66, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnTileKeyAsync(e, index)));
                builder.AddAttribute(67, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _active = index; }));
                // _tileRefs is sized to the cashier count in LoadAsync, so every index here has a
                // slot.
                builder.AddElementReferenceCapture(68, r => _tileRefs[index] = r);
                builder.OpenElement(69, "span");
                builder.AddAttribute(70, "class", "lock-avatar");
                builder.AddAttribute(71, "aria-hidden", "true");
                builder.AddContent(72, c.Initials);
                builder.CloseElement();
                builder.OpenElement(73, "span");
                builder.AddAttribute(74, "class", "lock-name");
                builder.AddContent(75, c.DisplayName);
                builder.CloseElement();
                builder.OpenElement(76, "span");
                builder.AddAttribute(77, "class", "lock-caption");
                builder.AddContent(78, TileCaption(c));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        if (_notice is not null)
        {
            var notice = _notice;
            builder.OpenComponent<InlineAlert>(79);
            builder.AddComponentParameter(80, "Variant", AlertVariant.Warning);
            builder.AddAttribute(81, "ChildContent", Text(notice));
            builder.CloseComponent();
        }
    }

    private void RenderPin(RenderTreeBuilder builder, LockScreenCashier selected)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "lock-pin");

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "lock-back");
        builder.OpenElement(104, "button");
        builder.AddAttribute(105, "type", "button");
        builder.AddAttribute(106, "class", "btn btn-ghost btn-sm");
        builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackAsync));
        builder.OpenComponent<Icon>(108);
        builder.AddComponentParameter(109, "Name", "chevron-left");
        builder.CloseComponent();
        builder.AddContent(110, " Back");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(111, "span");
        builder.AddAttribute(112, "class", "lock-avatar lock-avatar-xl");
        builder.AddAttribute(113, "aria-hidden", "true");
        builder.AddContent(114, selected.Initials);
        builder.CloseElement();

        builder.OpenElement(115, "h1");
        builder.AddAttribute(116, "id", "lock-title");
        builder.AddAttribute(117, "class", "lock-pin-name");
        builder.AddContent(118, selected.DisplayName);
        builder.CloseElement();

        builder.OpenComponent<PinPad>(119);
        builder.AddComponentParameter(120, "Value", _pin);
        // Typing clears the last error so it does not linger while a new PIN is entered.
        builder.AddComponentParameter(121, "ValueChanged", EventCallback.Factory.Create<string>(this, v =>
        {
            _pin = v;
            _error = null;
        }));
        builder.AddComponentParameter(122, "OnSubmit", EventCallback.Factory.Create<string>(this, SubmitAsync));
        // The pad is disabled during a check and for the whole lockout, so SubmitAsync's own guard
        // is a second line.
        builder.AddComponentParameter(123, "Disabled", _busy || LockedOut);
        builder.AddComponentParameter(124, "Error", _error);
        builder.AddComponentParameter(125, "ErrorVersion", _errorVersion);
        builder.AddComponentParameter(126, "Label", LockedOut ? "PIN locked" : "Enter your PIN");
        // Keying by user ID makes Blazor build a fresh PinPad when the selected cashier changes
        // instead of reusing the previous one.
        builder.SetKey(selected.UserId);
        builder.CloseComponent();

        if (LockedOut)
        {
            builder.OpenElement(127, "p");
            builder.AddAttribute(128, "class", "lock-locked");
            builder.AddAttribute(129, "role", "status");
            builder.OpenComponent<Icon>(130);
            builder.AddComponentParameter(131, "Name", "lock");
            builder.AddComponentParameter(132, "Size", 13);
            builder.CloseComponent();
            if (IsHardLocked)
            {
                builder.OpenElement(133, "span");
                builder.AddContent(134, "This PIN is locked. Sign in with your password while online to unlock it.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(135, "span");
                builder.AddContent(136, "Too many attempts — try again in ");
                builder.OpenElement(137, "span");
                builder.AddAttribute(138, "class", "tabular");
                builder.AddAttribute(139, "data-testid", "lockout-countdown");
                // _lockedUntil is UTC, so it is measured against UtcNow.
                builder.AddContent(140, LocalTime.Countdown(_lockedUntil!.Value - UtcNow));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(200, "button");
        builder.AddAttribute(201, "type", "button");
        builder.AddAttribute(202, "class", "btn btn-ghost");
        builder.AddAttribute(203, "disabled", _busy);
        builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UsePasswordAsync));
        builder.OpenComponent<Icon>(205);
        builder.AddComponentParameter(206, "Name", "key");
        builder.CloseComponent();
        builder.AddContent(207, " Use password instead");
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a plain string as a fragment so it can be passed as an alert's ChildContent.
    /// </summary>
    private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);

    protected override async Task OnInitializedAsync()
    {
        // The initial connectivity is read here because OnStatus ignores events that match the
        // stored value.
        _connectivity = Sync.Status.Connectivity;
        Sync.StatusChanged += OnStatus;

        // The timer fires off the renderer's thread, so the callback only queues OnTick through
        // InvokeAsync; the static lambda gets the component through the state argument.
        _clock = Time.CreateTimer(static state =>
        {
            _ = ((LockScreen)state!).InvokeAsync(((LockScreen)state!).OnTick);
        }, this, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _cashiers = await Auth.GetLockScreenCashiersAsync();
        // Resized on each load so element captures for the current list never index past the end.
        _tileRefs = new ElementReference[_cashiers.Count];
        var current = Shell.Cashier?.UserId;
        // FindIndex gives -1 when the current cashier is absent or there is none; Math.Max turns
        // that into the first tile.
        _active = Math.Max(0, _cashiers.ToList().FindIndex(c => c.UserId == current));
    }

    /// <summary>
    /// Runs each second to keep the clock and countdown current, and releases an expired lockout
    /// with a spoken notice that the PIN can be tried again.
    /// </summary>
    private void OnTick()
    {
        if (_lockedUntil is { } until && until <= UtcNow)
        {
            _lockedUntil = null;
            _announcement = "You can try your PIN again.";
        }

        StateHasChanged();
    }

    /// <summary>
    /// Same conditions as the first two checks in Choose, so a muted tile is one Choose will
    /// refuse.
    /// </summary>
    private bool TileDisabled(LockScreenCashier c) => !c.HasPin || (IsOffline && !c.CanUsePinOffline);

    /// <summary>
    /// Checks are ordered: an active lock wins over every other caption, and "Current" shows only
    /// when nothing else applies.
    /// </summary>
    private string TileCaption(LockScreenCashier c)
    {
        if (c.PinLockedUntilUtc is { } until && until > UtcNow)
        {
            return "Locked";
        }

        if (!c.HasPin)
        {
            return "No PIN";
        }

        if (IsOffline && !c.CanUsePinOffline)
        {
            return "Online only";
        }

        if (c.UserId == Shell.Cashier?.UserId)
        {
            return "Current";
        }

        // A non-breaking space keeps the caption span from being empty; TileLabel trims it back
        // out.
        return "\u00A0";
    }

    private string TileLabel(LockScreenCashier c)
    {
        var caption = TileCaption(c).Trim('\u00A0');
        // Example: a locked cashier is labelled "DisplayName, locked"; one with no caption gets
        // just the display name.
        return caption.Length == 0 ? c.DisplayName : $"{c.DisplayName}, {caption.ToLowerInvariant()}";
    }

    private void Choose(LockScreenCashier c)
    {
        if (!c.HasPin)
        {
            _notice = $"{c.DisplayName} doesn't have a POS PIN yet. Sign in with a password, or ask your admin to set one in Management → People.";
            return;
        }

        if (IsOffline && !c.CanUsePinOffline)
        {
            _notice = $"{c.DisplayName} hasn't unlocked this till online before, so their PIN can't be checked offline. Sign in with a password.";
            return;
        }

        _notice = null;
        _selected = c;
        _pin = string.Empty;
        _error = null;
        // Carries over a lockout that is still in the future from the tile data, so the pad opens
        // already disabled.
        _lockedUntil = c.PinLockedUntilUtc is { } until && until > UtcNow ? until : null;
    }

    private async Task OnTileKeyAsync(KeyboardEventArgs e, int index)
    {
        if (_cashiers is not { Count: > 0 })
        {
            return;
        }

        // Movement clamps at the ends rather than wrapping: ArrowLeft on index 0 stays 0; any
        // other key gives -1 and is ignored.
        var next = e.Key switch
        {
            "ArrowRight" or "ArrowDown" => Math.Min(_cashiers.Count - 1, index + 1),
            "ArrowLeft" or "ArrowUp" => Math.Max(0, index - 1),
            "Home" => 0,
            "End" => _cashiers.Count - 1,
            _ => -1
        };
        if (next < 0)
        {
            return;
        }

        // The index moves before focusing, so a failed focus still leaves the right tile tabbable
        // on the next render.
        _active = next;
        try
        {
            await _tileRefs[next].FocusAsync();
        }
        catch (InvalidOperationException)
        {
            // The tile may not be mounted yet; the roving index still moves.
        }
    }

    private async Task BackAsync()
    {
        // A PIN check in flight still reads _selected when it returns.
        if (_busy) return;
        _selected = null;
        _pin = string.Empty;
        _error = null;
        // Clearing the lockout here is safe because it lives in the cashier data and is restored
        // by Choose.
        _lockedUntil = null;
        // Reloading refreshes the tile captions, including lock states changed by attempts just
        // made.
        await LoadAsync();
    }

    private async Task SubmitAsync(string pin)
    {
        // PINs shorter than 4 digits are dropped without a call or an error.
        if (_busy || LockedOut || _selected is null || pin.Length < 4)
        {
            return;
        }

        // Set before the await so a second submit, Back or the password button can't start while
        // this check runs.
        _busy = true;
        try
        {
            var result = await Auth.UnlockWithPinAsync(_selected.UserId, pin);
            if (result.IsSuccess)
            {
                _pin = string.Empty;
                // On success the PIN is cleared and the shell is asked to refresh; this component
                // sets no further state.
                Shell.Refresh();
                return;
            }

            _pin = string.Empty;
            // A failed result is taken to carry an Error; its Code picks the branch below.
            var error = result.Error!;
            switch (error.Code)
            {
                case "pin_locked":
                {
                    // The service, not the client clock, owns the number.
                    var refreshed = await Auth.GetLockScreenCashiersAsync();
                    // _selected is still set here because BackAsync returns early while _busy is
                    // true.
                    var cashier = refreshed.FirstOrDefault(c => c.UserId == _selected.UserId);
                    // Falls back to 15 minutes from now when the refreshed list lacks the cashier
                    // or has no lock time for them.
                    _lockedUntil = cashier?.PinLockedUntilUtc ?? UtcNow.AddMinutes(15);
                    _error = null;
                    _announcement = IsHardLocked
                        ? "This PIN is locked."
                        : $"Too many attempts — try again in {LocalTime.Countdown(_lockedUntil.Value - UtcNow)}";
                    break;
                }
                case "pin_not_set":
                    // Returns to the picker with the notice, because this cashier can't use a PIN
                    // at all.
                    _notice = $"{_selected.DisplayName} doesn't have a POS PIN yet. Sign in with a password, or ask your admin to set one.";
                    _selected = null;
                    break;
                case "offline_not_available":
                    _error = "Offline, only cashiers who unlocked online on this till can use their PIN. Sign in with a password.";
                    break;
                default:
                    _error = AuthMessages.For(error);
                    break;
            }

            // Counts every failure, including the lock and no-PIN cases, which leave _error null.
            _errorVersion++;
            // The lock and no-PIN branches leave _error null, so this covers only the others; the
            // lock branch already set its own announcement.
            if (_error is not null)
            {
                _announcement = _error;
            }
        }
        finally
        {
            // Cleared in finally so an exception from the auth service doesn't leave the pad and
            // buttons disabled.
            _busy = false;
        }
    }

    /// <summary>
    /// Signs out and refreshes the shell; _busy disables the footer button and blocks Back and
    /// submit for the duration.
    /// </summary>
    private async Task UsePasswordAsync()
    {
        _busy = true;
        try
        {
            await Auth.SignOutAsync();
            Shell.Refresh();
        }
        finally
        {
            _busy = false;
        }
    }

    private void OnStatus(object? sender, SyncStatus status)
    {
        // Status events arrive on the engine's thread; everything here is component state.
        _ = InvokeAsync(() =>
        {
            // Only a change of connectivity matters for this screen; other status updates are
            // ignored without a redraw. Compared on the renderer, so a quick flip back is not lost.
            if (status.Connectivity == _connectivity)
            {
                return;
            }

            // Redraws so tile captions, muted states and the offline warning follow the new
            // connectivity.
            _connectivity = status.Connectivity;
            StateHasChanged();
        });
    }

    /// <summary>
    /// Unsubscribing stops the coordinator from calling into a removed component, and disposing the
    /// timer stops further ticks.
    /// </summary>
    public void Dispose()
    {
        Sync.StatusChanged -= OnStatus;
        _clock?.Dispose();
    }
}
