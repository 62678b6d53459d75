/*
 * Shows a placeholder block for empty content: a 28-pixel Icon, a title paragraph, and a body
 * wrapper only when ChildContent is given. IconName defaults to "info", and Class is appended to
 * the base "nx-empty" class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zenmerix.Desktop.UI.Kit.Components;

public class EmptyState : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // A null Class turns into an empty string here, leaving "nx-empty " with a trailing space.
        builder.AddAttribute(1, "class", "nx-empty " + Class);
        builder.AddAttribute(2, "b-a0xxz3uhqx");
        builder.OpenComponent<Icon>(3);
        builder.AddComponentParameter(4, "Name", IconName);
        builder.AddComponentParameter(5, "Size", 28);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n    ");
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "nx-empty-title");
        builder.AddAttribute(9, "b-a0xxz3uhqx");
        builder.AddContent(10, Title);
        builder.CloseElement();
        // Without ChildContent, the nx-empty-body wrapper is left out entirely rather than
        // rendered empty.
        if (ChildContent is not null)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "nx-empty-body");
            builder.AddAttribute(13, "b-a0xxz3uhqx");
            builder.AddContent(14, ChildContent);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
    [Parameter]
    public RenderFragment ChildContent { get; set; }
    [Parameter]
    public string Class { get; set; }
    [Parameter]
    public string IconName { get; set; } = "info";
    [Parameter]
    [EditorRequired]
    public string Title { get; set; } = string.Empty;
}
