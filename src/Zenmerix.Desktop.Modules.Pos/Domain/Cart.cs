namespace Zenmerix.Desktop.Modules.Pos.Domain;

using Zenmerix.Desktop.Core.Results;

/// <summary>One line of a sale.</summary>
/// <remarks>
/// The unit price is normally <see cref="CartItem.ListPrice"/>; it only differs when the line
/// sold at a price other than the list price, which records <see cref="IsPriceOverridden"/>.
/// </remarks>
public sealed class CartLine
{
    internal CartLine(Guid lineId, CartItem item, int quantity, decimal unitPrice)
    {
        LineId = lineId;
        Item = item;
        Quantity = quantity;
        UnitPrice = unitPrice;
    }

    public Guid LineId { get; }
    public CartItem Item { get; }
    /// <summary>
    /// Internal setters keep code outside this assembly from bypassing the checks in Cart.
    /// </summary>
    public int Quantity { get; internal set; }
    public decimal UnitPrice { get; internal set; }

    /// <summary>
    /// The discount rate of the line. The sales screen has no discount control, so the discount
    /// is pinned at zero.
    /// </summary>
    public decimal DiscountPercent => 0m;

    /// <summary>
    /// Derived, not stored: an override equal to the list price, or ResetPrice, makes the line
    /// count as not overridden.
    /// </summary>
    public bool IsPriceOverridden => UnitPrice != Item.ListPrice;

    /// <summary>The item's list price when this line's price was overridden, otherwise null.</summary>
    public decimal? ListUnitPrice => IsPriceOverridden ? Item.ListPrice : null;

    /// <summary>Line-level totals from the shared money rule, never re-implemented here.</summary>
    public Zenmerix.Sync.Contracts.SaleMath.LineAmounts Amounts =>
        Zenmerix.Sync.Contracts.SaleMath.Line(Quantity, UnitPrice, Item.VatPercent, DiscountPercent);

    /// <summary>Rebuilds a line from durable storage without re-running add/override rules.</summary>
    /// <remarks>
    /// Recovery only. A line that is being restored was already accepted once; running it through
    /// <see cref="Cart.Add"/> again could refuse or change it.
    /// </remarks>
    public static CartLine Restore(Guid lineId, CartItem item, int quantity, decimal unitPrice) =>
        new(lineId, item, quantity, unitPrice);
}

/// <summary>The sale being rung up at the counter.</summary>
/// <remarks>
/// <para>
/// One sale at a time: <see cref="Cart"/> holds a single sale and nothing else. Pure domain,
/// no UI, no IO, no clock.
/// </para>
/// <para><b>Quantity means sold units on every line.</b> <see cref="Add"/> merges into the
/// existing line for an item, so lines stay unique per item.</para>
/// <para>
/// Discounts are <b>deliberately absent</b>: the sales screen has no discount control.
/// </para>
/// <para>
/// This class does not check stock or block a checkout.
/// </para>
/// </remarks>
public sealed class Cart
{
    /// <summary>Hard ceiling on how many sold units may be on one line.</summary>
    /// <remarks>
    /// The guard lives on <see cref="Add"/> and <see cref="SetQuantity"/> so <em>merging</em>
    /// respects it too.
    /// </remarks>
    public const int MaxQuantity = 9999;

    /// <summary>
    /// Hard ceiling on how many <em>lines</em> a sale may have.
    /// </summary>
    /// <remarks>
    /// Checked at <c>Add</c> so the failure is immediate and attributable to the action that
    /// caused it.
    /// </remarks>
    public const int MaxLines = 200;

    /// <summary>
    /// Upper bound for a manually overridden unit price, in EGP.
    /// </summary>
    /// <remarks>
    /// A plausibility bound that keeps a single typo from becoming a huge price.
    /// </remarks>
    public const decimal MaxPrice = 999_999_999m;

    private readonly List<CartLine> _lines;

    /// <summary>
    /// A fresh cart mints its id here; Restore passes a stored one instead.
    /// </summary>
    public Cart() : this(Guid.NewGuid(), []) { }

    private Cart(Guid id, List<CartLine> lines)
    {
        Id = id;
        // Restore hands in its own copy from ToList, so the cart owns this list.
        _lines = lines;
    }

    /// <summary>The sale's own id.</summary>
    /// <remarks>
    /// Minted once with the cart and kept across clear and recovery, so a sale keeps the same id
    /// for its whole life.
    /// </remarks>
    public Guid Id { get; }

    /// <summary>
    /// This is the live list, not a snapshot, so callers see later changes.
    /// </summary>
    public IReadOnlyList<CartLine> Lines => _lines;

    public bool IsEmpty => _lines.Count == 0;

    /// <summary>Total sold units across the lines.</summary>
    public int ItemCount => _lines.Sum(l => l.Quantity);

    /// <summary>Whole-sale totals from the shared money rule, never re-implemented here.</summary>
    public Zenmerix.Sync.Contracts.SaleMath.Totals Totals =>
        Zenmerix.Sync.Contracts.SaleMath.Header(_lines.Select(l => l.Amounts));

    /// <summary>Rebuilds a cart from durable storage without re-running per-line add/override rules.</summary>
    /// <remarks>Same rationale as <see cref="CartLine.Restore"/>: recovery, not business mutation.</remarks>
    public static Cart Restore(Guid id, IEnumerable<CartLine> lines) => new(id, lines.ToList());

    /// <summary>Returns the line with <paramref name="lineId"/>, or <c>null</c> if it is not in the cart.</summary>
    public CartLine? Find(Guid lineId) => _lines.FirstOrDefault(l => l.LineId == lineId);

    /// <summary>Current sold units of <paramref name="itemId"/> in this cart, zero when absent.</summary>
    public int QuantityOf(long itemId) => _lines.Where(l => l.Item.ItemId == itemId).Sum(l => l.Quantity);

    /// <summary>
    /// Adds <paramref name="quantity"/> expressed in <b>sold units</b>, merging into the existing
    /// line when the item is already there so lines stay unique per item.
    /// </summary>
    /// <returns>the line that now carries the item on success; an <c>invalid_quantity</c> <see cref="Error"/> when <paramref name="quantity"/> is not in 1..<see cref="MaxQuantity"/> or the merged total would exceed it; a <c>cart_full</c> <see cref="Error"/> when the item is new and the sale already has <see cref="MaxLines"/> lines; an <c>invalid_price</c> <see cref="Error"/> when the item's list price is negative</returns>
    public Result<CartLine> Add(CartItem item, int quantity = 1)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Checked before the merge lookup, so a zero or negative quantity never touches an
        // existing line.
        if (quantity <= 0 || quantity > MaxQuantity)
        {
            return PosErrors.Of("invalid_quantity", $"Quantity must be between 1 and {MaxQuantity}.");
        }

        // Add keeps one line per item, but Restore does not enforce that, so only the first
        // matching line grows here.
        var existing = _lines.FirstOrDefault(l => l.Item.ItemId == item.ItemId);
        if (existing is not null)
        {
            // Summing two valid quantities can still exceed the ceiling. Refuse rather than
            // grow a line past what a sale can hold.
            if (existing.Quantity + quantity > MaxQuantity)
            {
                return PosErrors.Of("invalid_quantity", $"Quantity must be between 1 and {MaxQuantity}.");
            }

            // Merging keeps the line's current unit price, including an override. It also runs
            // before the line cap, so a cart already at MaxLines can still grow existing lines.
            // Example: 9000 on the line plus 999 gives 9999 and is accepted; plus 1000 is refused.
            existing.Quantity += quantity;
            return existing;
        }

        // Reached only for an item not yet in the cart. A full sale reports cart_full before the
        // price check.
        if (_lines.Count >= MaxLines)
        {
            return PosErrors.Of("cart_full", $"A sale can have at most {MaxLines} lines. Complete this one and start another.");
        }

        // A negative list price can never be a valid price, so the item is refused before it
        // reaches the cart.
        if (item.ListPrice < 0m)
        {
            return PosErrors.Of("invalid_price", "This item has no valid price. Ask a manager to fix it on the server.");
        }

        // A new line starts at the list price, so it is not overridden.
        var line = new CartLine(Guid.NewGuid(), item, quantity, item.ListPrice);
        _lines.Add(line);
        return line;
    }

    /// <summary>Sets the sold units on an existing line, or reports why not.</summary>
    public Result SetQuantity(Guid lineId, int quantity)
    {
        var line = Find(lineId);
        if (line is null)
        {
            return PosErrors.Of("line_not_found", "That line is no longer in the cart.");
        }

        // Zero is refused; taking a line out goes through Remove. The lookup runs first, so a
        // missing line reports line_not_found whatever the quantity.
        if (quantity <= 0 || quantity > MaxQuantity)
        {
            return PosErrors.Of("invalid_quantity", $"Quantity must be between 1 and {MaxQuantity}.");
        }

        line.Quantity = quantity;
        return Result.Ok();
    }

    /// <summary>Removes a line, or reports why not.</summary>
    public Result Remove(Guid lineId)
    {
        var line = Find(lineId);
        if (line is null)
        {
            return PosErrors.Of("line_not_found", "That line is no longer in the cart.");
        }

        // The result can be discarded because Find just returned this line.
        _ = _lines.Remove(line);
        return Result.Ok();
    }

    /// <summary>Empties the cart, keeping its id (the sale is still being rung up).</summary>
    public void Clear() => _lines.Clear();

    /// <summary>
    /// Overrides a line's unit price for this one sale.
    /// </summary>
    /// <remarks>
    /// This records the fact that the line sold at a price other than its list price.
    /// <c>SaleMath</c> prices a line off its own unit price, so the override flows into the totals.
    /// </remarks>
    /// <returns>a <c>line_not_found</c> <see cref="Error"/> when the line is gone, a <c>price_override_forbidden</c> <see cref="Error"/> when <paramref name="hasOverridePermission"/> is false, an <c>invalid_price</c> <see cref="Error"/> for a negative, out-of-range, or non-cent price, or a <c>below_cost</c> <see cref="Error"/> when the price is under the item's known cost</returns>
    public Result OverridePrice(Guid lineId, decimal unitPrice, bool hasOverridePermission)
    {
        var line = Find(lineId);
        if (line is null)
        {
            return PosErrors.Of("line_not_found", "That line is no longer in the cart.");
        }

        // Permission is checked before the value, so a cashier without it gets
        // price_override_forbidden for any price.
        if (!hasOverridePermission)
        {
            return PosErrors.Of("price_override_forbidden", "You don't have permission to change prices.");
        }

        if (unitPrice < 0m || unitPrice > MaxPrice)
        {
            return PosErrors.Of("invalid_price", "Enter a valid price.");
        }

        // Prices carry at most two decimal places; a finer value would mean the cashier sees one
        // price but is charged another.
        if (decimal.Round(unitPrice, 2) != unitPrice)
        {
            // Example: 12.345 rounds to 12.34 and is refused. 12.50 equals its rounded value and
            // passes.
            return PosErrors.Of("invalid_price", "Use at most two decimals.");
        }

        // Forbid pricing below a known cost. CostPrice > 0 guards a missing or zero cost so the
        // check is skipped, not a block on every sale.
        if (line.Item.CostPrice > 0m && unitPrice < line.Item.CostPrice)
        {
            // Example: with a cost of 40.00, 39.99 is refused and 40.00 passes. Add and ResetPrice
            // apply no cost check to the list price.
            return PosErrors.Of("below_cost", "That price is too low for this item. Choose a higher price.");
        }

        // An override equal to the list price leaves IsPriceOverridden false.
        line.UnitPrice = unitPrice;
        return Result.Ok();
    }

    /// <summary>Sets a line back to its list price.</summary>
    /// <returns>a <c>line_not_found</c> <see cref="Error"/> when the line is gone</returns>
    public Result ResetPrice(Guid lineId)
    {
        var line = Find(lineId);
        if (line is null)
        {
            return PosErrors.Of("line_not_found", "That line is no longer in the cart.");
        }

        // No permission is needed to go back to the list price. The list price is not re-checked
        // against cost or the two-decimal rule.
        line.UnitPrice = line.Item.ListPrice;
        return Result.Ok();
    }
}

/// <summary>Typed failure constructors for the Point of Sale module.</summary>
/// <remarks>
/// A thin factory over the shared <see cref="Error"/> record, keeping one place where a UI
/// switches on a stable code instead of parsing a sentence.
/// </remarks>
internal static class PosErrors
{
    public static Error Of(string code, string message) => new(code, message);
}
