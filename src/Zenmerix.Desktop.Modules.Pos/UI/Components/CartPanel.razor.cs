using Microsoft.AspNetCore.Components;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Modules.Pos.Application;
using Zenmerix.Desktop.Modules.Pos.Domain;

namespace Zenmerix.Desktop.Modules.Pos.UI.Components;

/// <summary>The current sale — customer, line items, totals and the pay / hold / new-sale actions.</summary>
/// <remarks>
/// Quantity changes and removals <c>await</c> their service call and notify the shell
/// (<see cref="OnLineChanged"/>). Quantity changes and price override / reset return a
/// <see cref="Result"/> so a failure can show inline.
/// </remarks>
public partial class CartPanel
{
    [Parameter, EditorRequired] public PosTerminal Terminal { get; set; } = default!;

    /// <summary>ISO 4217 alpha-3 (<c>THB</c>) — drives <c>MoneyFormat.Format</c>.</summary>
    [Parameter] public string CurrencyCode { get; set; }

    /// <summary>Disables the action buttons while the shell is mid-sale.</summary>
    [Parameter] public bool Busy { get; set; }

    /// <summary>Held-sale count — the Held button shows <c>Held (N)</c> (F7).</summary>
    [Parameter] public int HeldCount { get; set; }

    /// <summary>
    /// Pay, Hold and Clear are disabled while Busy or the cart is empty. The Held button
    /// (OnShowHeld) stays enabled.
    /// </summary>
    [Parameter] public EventCallback OnPay { get; set; }
    [Parameter] public EventCallback OnHold { get; set; }
    [Parameter] public EventCallback OnShowHeld { get; set; }
    [Parameter] public EventCallback OnNewSale { get; set; }

    /// <summary>Asks the shell to re-render after a line change (quantity / remove).</summary>
    [Parameter] public EventCallback OnLineChanged { get; set; }

    private async Task<Result> SetQuantityAsync(CartLine line, int quantity)
    {
        // The shell is notified even when the quantity change fails, so the panel re-renders
        // either way. The result is returned afterwards so the row can show the error inline.
        var result = await Terminal.SetQuantityAsync(line.LineId, quantity, CancellationToken.None);
        await OnLineChanged.InvokeAsync();
        return result;
    }

    private Result OverridePrice(CartLine line, decimal price) => Terminal.OverridePrice(line.LineId, price);

    private Result ResetPrice(CartLine line) => Terminal.ResetPrice(line.LineId);

    private async Task RemoveAsync(CartLine line)
    {
        // Removal waits for the service call before notifying the shell.
        await Terminal.RemoveAsync(line.LineId, CancellationToken.None);
        await OnLineChanged.InvokeAsync();
    }
}
