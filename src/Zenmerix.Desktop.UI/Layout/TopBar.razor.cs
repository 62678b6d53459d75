/*
 * Renders the till's header from ShellState: tenant name and device code, a warning chip for one
 * device lifecycle state, the update button and sync badge, the signed-in cashier's avatar, name
 * and sign-in method, and the Lock and Sign out buttons. Every render reads ShellState afresh
 * instead of caching it, so the bar stays current only through the Shell.Changed subscription made
 * in OnInitialized and removed in Dispose. The two buttons only call IAuthService and never change
 * ShellState themselves. Initials and CashierTitle are pure helpers that derive the avatar text
 * and tooltip from the cashier session.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Zenmerix.Desktop.Application.Identity;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.UI.Components;
using Zenmerix.Desktop.UI.Kit.Components;
using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.UI.Layout;

/// <summary>
/// The always-on bar: what till this is, the sync state, and the cashier — plus
/// the two exits, Lock and Sign out.
///
/// Lock and Sign out are deliberately separate buttons.
/// </summary>
public class TopBar : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only by the two exit buttons; the bar takes none of its display data from it.
    /// </summary>
    [Inject] private IAuthService Auth { get; set; } = default!;
    [Inject] private ShellState Shell { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "header");
        __builder.AddAttribute(1, "class", "topbar");

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "topbar-where");
        __builder.OpenElement(4, "span");
        __builder.AddAttribute(5, "class", "topbar-tenant");
        // Falls back to "ZENMERIX" when there is no tenant name, whereas the side nav shows an
        // empty string for the same null.
        __builder.AddContent(6, Shell.Device.TenantName ?? "ZENMERIX");
        __builder.CloseElement();
        __builder.AddMarkupContent(7, "\r\n        ");
        __builder.OpenElement(8, "span");
        __builder.AddAttribute(9, "class", "topbar-device kbd");
        __builder.AddAttribute(10, "title", "Device code (prefix of receipt numbers)");
        // The em dash stands in for a missing device code, the same fallback the side nav footer
        // uses.
        __builder.AddContent(11, Shell.Device.DeviceCode ?? "—");
        __builder.CloseElement();
        // Only the ModuleDisabled lifecycle state shows a chip. Other states add nothing here.
        if (Shell.DeviceState == DeviceLifecycleState.ModuleDisabled)
        {
            __builder.OpenComponent<StatusChip>(12);
            __builder.AddComponentParameter(13, "Tone", ChipTone.Warning);
            __builder.AddComponentParameter(14, "Title", "Sales are kept safely on this till until syncing is turned back on");
            __builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(16, "Sync paused by ZENMERIX")));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\r\n    ");

        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "topbar-right");
        __builder.OpenComponent<UpdateRestartButton>(20);
        __builder.AddComponentParameter(21, "Compact", true);
        __builder.CloseComponent();
        __builder.AddMarkupContent(22, "\r\n        ");
        __builder.OpenComponent<SyncStatusBadge>(23);
        __builder.CloseComponent();

        // Read once into a local so the null check and every later use in this render see the same
        // session object.
        var cashier = Shell.Cashier;
        if (cashier is not null)
        {
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "topbar-cashier");
            __builder.AddAttribute(26, "title", CashierTitle(cashier));
            __builder.OpenElement(27, "span");
            __builder.AddAttribute(28, "class", "topbar-avatar");
            __builder.AddAttribute(29, "aria-hidden", "true");
            __builder.AddContent(30, Initials(cashier.DisplayName));
            __builder.CloseElement();
            __builder.AddMarkupContent(31, "\r\n                ");
            __builder.OpenElement(32, "span");
            __builder.AddAttribute(33, "class", "topbar-cashier-name");
            __builder.AddContent(34, cashier.DisplayName);
            __builder.CloseElement();
            // These two checks are separate ifs, but a method can equal only one value, so at most
            // one chip appears; any other method shows no chip and gets only the plain name as its
            // tooltip.
            if (cashier.Method == AuthMethod.Pin)
            {
                __builder.OpenComponent<StatusChip>(35);
                __builder.AddComponentParameter(36, "Tone", ChipTone.Neutral);
                __builder.AddComponentParameter(37, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(38, "PIN")));
                __builder.CloseComponent();
            }
            if (cashier.Method == AuthMethod.PasswordOffline)
            {
                __builder.OpenComponent<StatusChip>(39);
                __builder.AddComponentParameter(40, "Tone", ChipTone.Warning);
                __builder.AddComponentParameter(41, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(42, "Offline sign-in")));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }

        // The visible text reads "Lock", but the aria-label gives screen readers the fuller "Lock
        // the till".
        __builder.OpenElement(43, "button");
        __builder.AddAttribute(44, "type", "button");
        __builder.AddAttribute(45, "class", "btn");
        __builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LockAsync));
        __builder.AddAttribute(47, "aria-label", "Lock the till");
        __builder.OpenComponent<Icon>(48);
        __builder.AddComponentParameter(49, "Name", "lock");
        __builder.CloseComponent();
        __builder.AddMarkupContent(50, " Lock\r\n        ");
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\r\n        ");
        // Icon-only button: aria-label names it for assistive tech, and title gives sighted users
        // the same word on hover.
        __builder.OpenElement(52, "button");
        __builder.AddAttribute(53, "type", "button");
        __builder.AddAttribute(54, "class", "btn btn-ghost btn-icon");
        __builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutAsync));
        __builder.AddAttribute(56, "aria-label", "Sign out");
        __builder.AddAttribute(57, "title", "Sign out");
        __builder.OpenComponent<Icon>(58);
        __builder.AddComponentParameter(59, "Name", "logout");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();
    }

    /// <summary>
    /// Paired with Dispose below; without the matching unsubscribe, ShellState would keep a
    /// reference to a disposed component and go on calling it.
    /// </summary>
    protected override void OnInitialized() => Shell.Changed += OnChanged;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, so the repaint works
    /// whichever thread raises Changed.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    private Task LockAsync() => Auth.LockAsync();

    private Task SignOutAsync() => Auth.SignOutAsync();

    /// <summary>
    /// Two initials from a display name: "Ann Lee" → "AL", "Dana"
    /// → "D", "" → "?". Avatar text only.
    /// </summary>
    internal static string Initials(string name)
    {
        // Only spaces split the name; RemoveEmptyEntries with TrimEntries drops the blanks, so "
        // Ann   Lee " gives ["Ann", "Lee"] and no empty part reaches the [..1] slices below.
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Middle names are skipped: "Mary Ann Lee" splits into three parts, and the default arm
        // takes "M" from the first and "L" from the last to give "ML".
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => (parts[0][..1] + parts[^1][..1]).ToUpperInvariant(),
        };
    }

    /// <summary>
    /// The avatar's tooltip — the identity line with the TRUST MODE spelled out,
    /// not just chipped. A cashier mid-shift must be able to tell at a glance
    /// whether they signed in offline or unlocked with a PIN.
    /// </summary>
    private static string CashierTitle(CashierSession c) => c.Method switch
    {
        AuthMethod.Pin => c.DisplayName + " — unlocked with PIN",
        AuthMethod.PasswordOffline => c.DisplayName + " — signed in offline",
        _ => c.DisplayName,
    };

    /// <summary>
    /// Removes the same handler that OnInitialized added, so no delegate to this component stays on
    /// ShellState.
    /// </summary>
    public void Dispose() => Shell.Changed -= OnChanged;
}
