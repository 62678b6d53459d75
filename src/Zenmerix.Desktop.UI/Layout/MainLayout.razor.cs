using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.UI.Screens;
using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.UI.Layout;

/// <summary>
/// The shell. It owns the navigation and the top bar, and chooses between the
/// startup, revoked, enrollment and sign-in screens, the normal pages and the
/// lock screen.
///
/// While locked the shell stays rendered, but:
/// <list type="bullet">
/// <item>the shell is marked <c>inert</c> (no tabbing / clicking into it) and
///       <c>aria-hidden</c> (assistive tech loses it with the app content);</item>
/// <item>the lock screen is rendered after it.</item>
/// </list>
/// While unlocked the idle watcher is rendered instead of the lock screen.
/// </summary>
public class MainLayout : LayoutComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ISyncCoordinator Sync { get; set; } = default!;
    [Inject] private IEnumerable<IDesktopModule> Modules { get; set; } = default!;
    [Inject] private ShellState Shell { get; set; } = default!;

    private IJSObjectReference? _module;
    /// <summary>
    /// Starts at the enum's default. A first status whose connectivity equals that default
    /// therefore triggers no repaint.
    /// </summary>
    private ConnectivityState _lastConnectivity;

    /// <summary>
    /// Each early return replaces the whole shell with one screen. Any stage not listed here,
    /// Locked included, falls through to the full shell.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Startup and failure screens replace the whole shell.
        switch (Shell.Stage)
        {
            case ShellStage.Starting:
                __builder.OpenComponent<StartupScreen>(0);
                __builder.CloseComponent();
                return;
            case ShellStage.StartupFailed:
                __builder.OpenComponent<StartupScreen>(1);
                __builder.AddComponentParameter(2, "Failure", Shell.StartupFailure);
                __builder.CloseComponent();
                return;
            case ShellStage.Revoked:
                __builder.OpenComponent<RevokedScreen>(3);
                // Reset hands control to Shell.Refresh. Whatever stage it settles on picks the
                // next screen.
                __builder.AddComponentParameter(4, "OnReset", EventCallback.Factory.Create(this, Shell.Refresh));
                __builder.CloseComponent();
                return;
            case ShellStage.Enrollment:
                __builder.OpenComponent<EnrollmentWizard>(5);
                __builder.AddComponentParameter(6, "OnEnrolled", EventCallback.Factory.Create(this, Shell.CompleteEnrollment));
                __builder.CloseComponent();
                return;
            case ShellStage.SignIn:
                __builder.OpenComponent<SignInScreen>(7);
                __builder.CloseComponent();
                return;
            default:
            {
        // Only Locked dims the shell. Every other fall-through stage renders it fully interactive.
        var locked = Shell.Stage == ShellStage.Locked;

        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "shell");
        // Blazor omits a false bool attribute and a null value, so while unlocked neither inert
        // nor aria-hidden appears in the markup.
        __builder.AddAttribute(10, "inert", locked);
        __builder.AddAttribute(11, "aria-hidden", locked ? "true" : null);

        // Targets the id set on the main element below. Rename both together.
        __builder.AddMarkupContent(12, "<a class=\"skip-link\" href=\"#main-content\">Skip to content</a>\r\n            ");

        __builder.OpenElement(13, "aside");
        __builder.AddAttribute(14, "class", "shell-nav");
        __builder.OpenElement(15, "div");
        __builder.AddAttribute(16, "class", "shell-brand");
        __builder.AddMarkupContent(17, "<span class=\"shell-logo\" aria-hidden=\"true\">N</span>\r\n                    ");
        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "shell-brand-text");
        __builder.AddMarkupContent(20, "<span class=\"shell-brand-name\">ZENMERIX POS</span>\r\n                        ");
        __builder.OpenElement(21, "span");
        __builder.AddAttribute(22, "class", "shell-brand-sub");
        __builder.AddContent(23, Shell.Device.TenantName ?? "");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\r\n                ");
        __builder.OpenElement(25, "nav");
        __builder.AddAttribute(26, "aria-label", "Main");
        __builder.OpenElement(27, "ul");
        __builder.AddAttribute(28, "class", "shell-nav-list");
        // The online flag is read from Sync.Status at render time. Disabled reasons change only
        // when something repaints, which OnSyncChanged does on each connectivity transition.
        foreach (var item in NavItems.Build(Modules, Shell.Cashier, Sync.Status.Connectivity == ConnectivityState.Online))
        {
            __builder.OpenElement(29, "li");
            if (item.Enabled)
            {
                __builder.OpenComponent<NavLink>(30);
                __builder.AddComponentParameter(31, "class", "shell-nav-link");
                // The leading slash is trimmed so the link resolves against the base URI. Home
                // navigates with the same trimmed form.
                __builder.AddComponentParameter(32, "href", item.Entry.Href.TrimStart('/'));
                // Prefix matching keeps the link highlighted on sub-routes of the screen.
                __builder.AddComponentParameter(33, "Match", NavLinkMatch.Prefix);
                __builder.AddComponentParameter(34, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenComponent<Zenmerix.Desktop.UI.Kit.Components.Icon>(35);
            __builder2.AddComponentParameter(36, "Name", item.Entry.Icon);
            __builder2.AddComponentParameter(37, "Size", 18);
            __builder2.CloseComponent();
            __builder2.AddContent(38, " ");
            __builder2.OpenElement(39, "span");
            __builder2.AddContent(40, item.Entry.Title);
            __builder2.CloseElement();
                }));
                __builder.CloseComponent();
            }
            else
            {
                // Deliberately inert: present, named, and explained — but not a link.
                __builder.OpenElement(41, "span");
                // A span rather than an anchor is never focusable or followable. aria-disabled and
                // the title carry the state and the reason instead.
                __builder.AddAttribute(42, "class", "shell-nav-link is-disabled");
                __builder.AddAttribute(43, "aria-disabled", "true");
                __builder.AddAttribute(44, "title", item.DisabledReason);
                __builder.OpenComponent<Zenmerix.Desktop.UI.Kit.Components.Icon>(45);
                __builder.AddComponentParameter(46, "Name", item.Entry.Icon);
                __builder.AddComponentParameter(47, "Size", 18);
                __builder.CloseComponent();
                __builder.AddContent(48, " ");
                __builder.OpenElement(49, "span");
                __builder.AddContent(50, item.Entry.Title);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(51, "\r\n                ");
        __builder.OpenElement(52, "div");
        __builder.AddAttribute(53, "class", "shell-nav-foot muted");
        __builder.AddMarkupContent(54, "\r\n                    Till ");
        __builder.AddContent(55, Shell.Device.DeviceCode ?? "—");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(56, "\r\n            ");

        __builder.OpenElement(57, "div");
        __builder.AddAttribute(58, "class", "shell-main");
        __builder.OpenComponent<TopBar>(59);
        __builder.CloseComponent();
        __builder.AddMarkupContent(60, "\r\n                ");
        __builder.OpenElement(61, "main");
        __builder.AddAttribute(62, "id", "main-content");
        __builder.AddAttribute(63, "class", "shell-content");
        // -1 lets the skip link move focus here without adding the main area to the tab order.
        __builder.AddAttribute(64, "tabindex", "-1");
        __builder.AddContent(65, Body);
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();

        // The lock screen while locked; the idle watcher otherwise.
        if (locked)
        {
            // The lock screen is rendered outside the inert div so it stays interactive while
            // everything behind it is not.
            __builder.OpenComponent<LockScreen>(66);
            __builder.CloseComponent();
        }
        else
        {
            // The idle watcher exists only while unlocked. Locking unmounts it, and unlocking
            // mounts a fresh one.
            __builder.OpenComponent<IdleLockGuard>(67);
            __builder.CloseComponent();
        }
        return;
            }
        }
    }

    protected override void OnInitialized()
    {
        // Both events are removed in DisposeAsync. Either may fire off the renderer's thread, so
        // the handlers go through InvokeAsync.
        Shell.Changed += OnChanged;
        Sync.StatusChanged += OnSyncChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The module is imported once for the component's lifetime.
        if (!firstRender)
        {
            return;
        }

        try
        {
            // Assigned only if the import succeeds. On failure it stays null, and DisposeAsync
            // skips it.
            _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Zenmerix.Desktop.UI/shell.js");

            // The till is kiosk-focussed: block the reload keys.
            await _module.InvokeVoidAsync("blockReloadKeys");
        }
        catch (JSException)
        {
            // The UI test host has no JS runtime. The shell still renders; the
            // reload block is a kiosk nicety, not a correctness requirement.
        }
        catch (InvalidOperationException)
        {
            // Same host: no JSRuntime behind JSInterop at all. The shell still
            // renders — the reload block is a kiosk nicety.
        }
    }

    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Status ticks arrive far more often than connectivity changes. Only a change in connectivity
    /// alters the nav.
    /// </summary>
    private void OnSyncChanged(object? sender, SyncStatus status)
    {
        // The Online-only disabled nav reasons read from the coordinator, which
        // fires on every status tick. The shell itself only needs to repaint when
        // connectivity TRANSITIONS.
        if (status.Connectivity == _lastConnectivity)
        {
            return;
        }

        // The new value is recorded before the repaint is queued, so a repeat tick is ignored.
        _lastConnectivity = status.Connectivity;
        InvokeAsync(StateHasChanged);
    }

    public async ValueTask DisposeAsync()
    {
        Shell.Changed -= OnChanged;
        Sync.StatusChanged -= OnSyncChanged;
        if (_module is not null)
        {
            try
            {
                // Throws JSDisconnectedException once the window has closed.
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // The window is already gone; the handlers go with it.
            }
        }
    }
}
