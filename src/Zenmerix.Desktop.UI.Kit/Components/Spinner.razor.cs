/*
 * Wraps Icon as a loading indicator: the "loader" icon with the "spin" class, forwarding Size and
 * Label.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zenmerix.Desktop.UI.Kit.Components;

public class Spinner : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Icon>(0);
        builder.AddComponentParameter(1, "Name", "loader");
        builder.AddComponentParameter(2, "Size", Size);
        builder.AddComponentParameter(3, "Class", "spin");
        // Because Label defaults to "Loading", the Icon gets role img and an aria-label unless the
        // caller passes null.
        builder.AddComponentParameter(4, "Label", Label);
        builder.CloseComponent();
    }
    [Parameter]
    public int Size { get; set; } = 16;
    [Parameter]
    public string Label { get; set; } = "Loading";
}
