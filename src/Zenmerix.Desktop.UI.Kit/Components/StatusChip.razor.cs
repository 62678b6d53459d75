using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Zenmerix.Desktop.UI.Kit.Components;

/// <summary>Small inline label for a state — pending, synced, rejected — tinted by its tone.</summary>
public class StatusChip : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // The tone name lowercased becomes the style class, like InlineAlert's variant.
        builder.AddAttribute(1, "class", "nx-chip nx-chip-" + Tone.ToString().ToLowerInvariant());
        // A null Title leaves the attribute off, so no empty tooltip shows.
        builder.AddAttribute(2, "title", Title);
        builder.AddContent(3, ChildContent);
        builder.CloseElement();
    }
    [Parameter]
    public ChipTone Tone { get; set; }
    [Parameter]
    public string? Title { get; set; }
    [Parameter]
    public RenderFragment? ChildContent { get; set; }
}
