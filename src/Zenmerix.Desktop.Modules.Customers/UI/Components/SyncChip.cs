/*
 * Renders one StatusChip for a customer's sync state. It checks the states in a fixed order:
 * rejected, then pending, then local customers shown as synced, and anything else shown as
 * server-only. Only the rejected chip gets a Title, which carries the rejection message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.UI.Kit.Components;

namespace Zenmerix.Desktop.Modules.Customers.UI.Components;

public class SyncChip : ComponentBase
{
    [Parameter, EditorRequired] public CustomerSummary Customer { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Order matters here: a local customer that is pending or rejected shows that state,
        // because IsLocal is checked only after both of them.
        if (Customer.SyncState == CustomerSyncState.Rejected)
        {
            RenderChip(builder, 0, ChipTone.Danger, "Rejected", withTitle: true, title: Customer.RejectionMessage);
        }
        else if (Customer.SyncState == CustomerSyncState.Pending)
        {
            RenderChip(builder, 1, ChipTone.Warning, "Not synced");
        }
        else if (Customer.IsLocal)
        {
            RenderChip(builder, 2, ChipTone.Success, "Synced");
        }
        else
        {
            RenderChip(builder, 3, ChipTone.Neutral, "Server");
        }
    }

    private static void RenderChip(
        RenderTreeBuilder builder, int sequence, ChipTone tone, string label, bool withTitle = false, string? title = null)
    {
        // Each branch passes its own region sequence, so the inner sequences 0 to 3 can repeat
        // across branches while the diff still tells the branches apart.
        builder.OpenRegion(sequence);
        builder.OpenComponent<StatusChip>(0);
        builder.AddComponentParameter(1, "Tone", tone);
        if (withTitle)
        {
            builder.AddComponentParameter(2, "Title", title);
        }
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
