using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.UI.Kit.Components;
using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.UI.Pages;

/// <summary>The home page.</summary>
/// <remarks>
/// The shell's default route. It routes to whatever the cashier can actually
/// reach, or says there is nothing.
/// </remarks>
[Route("/")]
public class Home : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISyncCoordinator Sync { get; set; } = default!;
    [Inject] private ShellState Shell { get; set; } = default!;
    [Inject] private IEnumerable<IDesktopModule> Modules { get; set; } = default!;

    /// <summary>
    /// This markup is the empty state, left showing when OnInitialized finds nowhere to redirect.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(2, "ZENMERIX POS")));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\r\n\r\n");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "page");
        __builder.OpenComponent<EmptyState>(6);
        __builder.AddComponentParameter(7, "IconName", "store");
        __builder.AddComponentParameter(8, "Title", "Nothing to show");
        __builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(__builder2 =>
            __builder2.AddMarkupContent(10, "\r\n        Your account has no till screens. Ask an administrator for POS access.\r\n    ")));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Send the cashier to the first enabled screen. With nothing to point at,
        // the empty state says so rather than leaving a blank page.
        var first = NavItems.Build(Modules, Shell.Cashier, Sync.Status.Connectivity == ConnectivityState.Online)
            .FirstOrDefault(i => i.Enabled && i.Entry.Href != "/" && i.Entry.RequiredPermission is not null);
        // The filter skips "/" itself, which would land back on this page. It also skips entries
        // without a required permission, so only permissioned, enabled screens count.
        if (first is not null)
        {
            // replace: true keeps "/" out of history, so Back never returns here only to be
            // redirected again. The trimmed href matches what the side nav links use.
            Nav.NavigateTo(first.Entry.Href.TrimStart('/'), replace: true);
        }
    }
}
