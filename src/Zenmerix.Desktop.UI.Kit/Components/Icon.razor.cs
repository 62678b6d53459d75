/*
 * Draws a 24x24 stroked SVG icon whose inner markup comes from IconPaths.Get(Name), with Size
 * setting both width and height. Label switches the accessibility mode: without it, the icon is
 * hidden from assistive technology, and with it, the icon is announced as an image.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zenmerix.Desktop.UI.Kit.Components;

public class Icon : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "icon " + Class);
        builder.AddAttribute(2, "width", Size);
        builder.AddAttribute(3, "height", Size);
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        builder.AddAttribute(5, "fill", "none");
        builder.AddAttribute(6, "stroke", "currentColor");
        builder.AddAttribute(7, "stroke-width", "2");
        builder.AddAttribute(8, "stroke-linecap", "round");
        builder.AddAttribute(9, "stroke-linejoin", "round");
        // Blazor omits attributes whose value is null, so role and aria-hidden never both appear.
        builder.AddAttribute(10, "role", Label == null ? null : "img");
        builder.AddAttribute(11, "aria-hidden", Label == null ? "true" : null);
        builder.AddAttribute(12, "aria-label", Label);
        builder.AddAttribute(13, "focusable", "false");
        // The returned string is inserted as raw markup, not as escaped text.
        builder.AddMarkupContent(14, IconPaths.Get(Name));
        builder.CloseElement();
    }
    [Parameter]
    public string Class { get; set; }
    [Parameter]
    public string Label { get; set; }
    [Parameter]
    [EditorRequired]
    public string Name { get; set; }= string.Empty;
    [Parameter]
    public int Size { get; set; } = 16;
}
