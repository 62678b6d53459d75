namespace Zenmerix.Desktop.Modules.Pos.Domain;

/// <summary>One item the cart asks for more of than is known to be on hand.</summary>
public sealed record StockShortfall(
    long ItemId,
    string ItemName,
    int Requested,
    int Available);

/// <summary>
/// On-hand projection = server quantity minus unsynced sold quantity.
/// Pure: no clock, no IO.
/// </summary>
public static class StockProjection
{
    /// <returns>
    /// the projected on-hand figure, or <c>null</c> when there is no finite figure to project (an untracked service, or physical stock disabled)
    /// </returns>
    public static int? Available(int serverQuantity, bool isService, int unsyncedQuantity, bool physicalStockEnabled = true) =>
        isService || !physicalStockEnabled
            ? null
            : serverQuantity - unsyncedQuantity;

    /// <returns>the items whose requested quantity in <paramref name="cart"/> exceeds their known available stock</returns>
    public static IReadOnlyList<StockShortfall> FindShortfalls(
        Cart cart,
        IReadOnlyDictionary<long, int?> available)
    {
        ArgumentNullException.ThrowIfNull(cart);
        ArgumentNullException.ThrowIfNull(available);

        var shorts = new List<StockShortfall>();
        // Grouped by item because a restored cart may hold several lines for one item; requested
        // is their sum.
        foreach (var group in cart.Lines.GroupBy(l => l.Item.ItemId))
        {
            // Services never report a shortfall, even when a stock figure is supplied.
            if (group.First().Item.IsService)
                continue;
            // A missing entry or a null figure means stock is unknown, so no shortfall is
            // reported.
            if (!available.TryGetValue(group.Key, out var stock) || stock is null)
                continue;
            var requested = group.Sum(l => l.Quantity);
            // The projection goes negative when unsynced sales exceed the server figure: 5 on the
            // server with 8 unsynced gives -3. Requesting 2 against -3 reports Available as 0.
            if (requested > stock.Value)
            {
                shorts.Add(new StockShortfall(
                    group.Key,
                    group.First().Item.Name,
                    requested,
                    Math.Max(0, stock.Value)));
            }
        }

        return shorts;
    }
}
