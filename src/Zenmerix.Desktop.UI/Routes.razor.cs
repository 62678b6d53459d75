/*
 * Builds the app's top-level router by hand as a render tree, pointing it at the shell assembly
 * plus UI assemblies gathered from injected modules. OnInitialized runs before the first render
 * and fills the assembly array that BuildRenderTree then passes as AdditionalAssemblies. Matched
 * routes render through RouteView with MainLayout and move focus to the page's first h1. Unmatched
 * routes show an empty-state panel inside the same layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.UI.Kit.Components;
using Zenmerix.Desktop.UI.Layout;

namespace Zenmerix.Desktop.UI;

/// <summary>
/// Top-level router. Discovers module UI assemblies from the
/// <see cref="IDesktopModule"/> registry so each module contributes its own
/// page assembly without host coupling.
/// </summary>
public class Routes : ComponentBase
{
    [Inject] private IEnumerable<IDesktopModule> Modules { get; set; } = default!;

    /// <summary>
    /// Starts empty so the router receives a non-null list even before module discovery has run.
    /// </summary>
    private System.Reflection.Assembly[] _assemblies = Array.Empty<System.Reflection.Assembly>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(Routes).Assembly);
        builder.AddComponentParameter(2, nameof(Router.AdditionalAssemblies), (IEnumerable<System.Reflection.Assembly>)_assemblies);
        builder.AddAttribute(3, nameof(Router.Found), (RenderFragment<RouteData>)RenderFound);
        // The sequence numbers are fixed constants, as the diffing renderer expects. Numbers 4 to
        // 10 are taken inside RenderFound, so NotFound continues from 11.
        builder.AddAttribute(11, nameof(Router.NotFound), (RenderFragment)RenderNotFound);
        builder.CloseComponent();
    }

    private static RenderFragment RenderFound(RouteData routeData) => found =>
    {
        found.OpenComponent<RouteView>(4);
        found.AddComponentParameter(5, nameof(RouteView.RouteData), routeData);
        found.AddComponentParameter(6, nameof(RouteView.DefaultLayout), typeof(MainLayout));
        found.CloseComponent();
        found.AddMarkupContent(7, "\r\n        ");
        found.OpenComponent<FocusOnNavigate>(8);
        found.AddComponentParameter(9, nameof(FocusOnNavigate.RouteData), routeData);
        found.AddComponentParameter(10, nameof(FocusOnNavigate.Selector), "h1");
        found.CloseComponent();
    };

    private static void RenderNotFound(RenderTreeBuilder notFound)
    {
        notFound.OpenComponent<LayoutView>(12);
        notFound.AddComponentParameter(13, nameof(LayoutView.Layout), typeof(MainLayout));
        notFound.AddAttribute(14, nameof(LayoutView.ChildContent), (RenderFragment)(page =>
        {
            page.OpenElement(15, "div");
            page.AddAttribute(16, "class", "page");
            page.OpenComponent<EmptyState>(17);
            page.AddComponentParameter(18, "IconName", "info");
            page.AddComponentParameter(19, "Title", "Page not found");
            page.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(21, "<a href>Go to the till</a>")));
            page.CloseComponent();
            page.CloseElement();
        }));
        notFound.CloseComponent();
    }

    protected override void OnInitialized()
    {
        var shell = typeof(Routes).Assembly;
        _assemblies = Modules
            .Select(m => m.UiAssembly)
            .Where(a => a is not null && a != shell)
            .Select(a => a!)
            .Distinct()
            .ToArray();
    }
}
