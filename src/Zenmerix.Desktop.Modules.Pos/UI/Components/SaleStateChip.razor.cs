/*
 * Maps a sale's sync state to a single status chip. Each of the four handled states gets a tone, a
 * short label and, for all but Synced, a hover title that explains it; any other State value
 * renders nothing.
 */
using Microsoft.AspNetCore.Components;
using Zenmerix.Desktop.Modules.Pos.Application;
using Zenmerix.Desktop.UI.Kit.Components;

namespace Zenmerix.Desktop.Modules.Pos.UI.Components;

/// <summary>
/// The recorded/sync badge for a sale — honest about its state, never lying
/// about connectivity (DESIGN.md: a human on a till needs to know whether a
/// sale is safely with the server or still only on this machine).
/// </summary>
public class SaleStateChip : ComponentBase
{
    /// <summary>The sale's sync state.</summary>
    [Parameter]
    public SaleSyncState State { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Each branch has its own sequence numbers, so a change of State replaces the chip rather
        // than updating it in place.
        switch (State)
        {
            // Warning tone marks a sale stored only on this machine so far.
            case SaleSyncState.Pending:
                __builder.OpenComponent<StatusChip>(0);
                __builder.AddComponentParameter(1, "Tone", ChipTone.Warning);
                __builder.AddComponentParameter(2, "Title", "Recorded on this till; waiting to reach the server");
                __builder.AddAttribute(3, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.AddContent(4, "Pending");
                }));
                __builder.CloseComponent();
                break;
            // Synced gets no Title; the label alone says the sale reached the server.
            case SaleSyncState.Synced:
                __builder.OpenComponent<StatusChip>(5);
                __builder.AddComponentParameter(6, "Tone", ChipTone.Success);
                __builder.AddAttribute(7, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.AddContent(8, "Synced");
                }));
                __builder.CloseComponent();
                break;
            // Info tone, not Success, marks a sale the server accepted but flagged for review.
            case SaleSyncState.SyncedWithWarnings:
                __builder.OpenComponent<StatusChip>(9);
                __builder.AddComponentParameter(10, "Tone", ChipTone.Info);
                __builder.AddComponentParameter(11, "Title", "Synced — the server flagged something to review");
                __builder.AddAttribute(12, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.AddMarkupContent(13, "Synced · review");
                }));
                __builder.CloseComponent();
                break;
            // Danger tone for a sale the server refused outright.
            case SaleSyncState.Rejected:
                __builder.OpenComponent<StatusChip>(14);
                __builder.AddComponentParameter(15, "Tone", ChipTone.Danger);
                __builder.AddComponentParameter(16, "Title", "The server refused this sale");
                __builder.AddAttribute(17, "ChildContent", (RenderFragment)((__builder2) => {
                    __builder2.AddContent(18, "Rejected");
                }));
                __builder.CloseComponent();
                break;
        }
    }
}
