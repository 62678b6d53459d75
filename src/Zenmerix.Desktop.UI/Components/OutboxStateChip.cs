/*
 * Renders one StatusChip for an outbox entry's State and picks its tone and text: Pending is info,
 * Rejected is danger, and Acknowledged is success or warning depending on Warnings. A State
 * outside these three cases matches no branch and renders nothing.
 */
using Microsoft.AspNetCore.Components;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.UI.Kit;
using Zenmerix.Desktop.UI.Kit.Components;

namespace Zenmerix.Desktop.UI.Components;

public class OutboxStateChip : ComponentBase
{
    [Parameter] public OutboxState State { get; set; }
    [Parameter] public int Warnings { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Each case uses its own sequence numbers (0–3, 4–7, 8–11), so when State changes the
        // renderer's diff sees different frames instead of an edit of the same chip.
        switch (State)
        {
            case OutboxState.Pending:
                __builder.OpenComponent<StatusChip>(0);
                __builder.AddComponentParameter(1, "Tone", ChipTone.Info);
                __builder.AddAttribute(2, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(3, "Pending");
                }));
                __builder.CloseComponent();
                break;
            case OutboxState.Acknowledged:
                __builder.OpenComponent<StatusChip>(4);
                // Warnings only counts for Acknowledged. Any positive value turns the chip to warning tone
                // with "Applied · review", while Pending and Rejected ignore it.
                __builder.AddComponentParameter(5, "Tone", Warnings > 0 ? ChipTone.Warning : ChipTone.Success);
                __builder.AddAttribute(6, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    // Example: Warnings = 2 gives warning tone and "Applied · review". Warnings =
                    // 0, or any negative value, gives success and "Applied".
                    __builder2.AddContent(7, Warnings > 0 ? "Applied · review" : "Applied");
                }));
                __builder.CloseComponent();
                break;
            case OutboxState.Rejected:
                __builder.OpenComponent<StatusChip>(8);
                __builder.AddComponentParameter(9, "Tone", ChipTone.Danger);
                __builder.AddAttribute(10, "ChildContent", (RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(11, "Rejected");
                }));
                __builder.CloseComponent();
                break;
        }
    }
}
