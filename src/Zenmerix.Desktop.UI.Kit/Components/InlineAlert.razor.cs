using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zenmerix.Desktop.UI.Kit.Components;

/// <summary>Inline severity note — Danger variant is role="alert" so screen readers announce it.</summary>
public class InlineAlert : ComponentBase
{
    [Parameter]
    public AlertVariant Variant { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Danger and Warning both fall through to the alert icon, and any unlisted value does too.
    /// </summary>
    private string IconName => Variant switch
    {
        AlertVariant.Info => "info",
        AlertVariant.Success => "check",
        _ => "alert"
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The variant name lowercased becomes the style class, so renaming an enum member changes
        // its styling hook.
        builder.AddAttribute(1, "class", "nx-alert nx-alert-" + Variant.ToString().ToLowerInvariant() + " " + Class);
        // Danger and Warning are announced at once via role alert; Info and Success use the polite
        // status role.
        builder.AddAttribute(2, "role", Variant is AlertVariant.Danger or AlertVariant.Warning ? "alert" : "status");
        builder.AddAttribute(3, "b-y1d0udiw9x");
        builder.OpenComponent<Icon>(4);
        builder.AddComponentParameter(5, "Name", IconName);
        builder.AddComponentParameter(6, "Size", 15);
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\r\n    ");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "nx-alert-body");
        builder.AddAttribute(10, "b-y1d0udiw9x");
        builder.AddContent(11, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }
}
