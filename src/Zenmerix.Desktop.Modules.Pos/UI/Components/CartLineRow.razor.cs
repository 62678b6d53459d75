/*
 * Renders one cart line as a list item and turns operator gestures into calls on the callbacks the
 * parent supplies. Quantity changes go through SetQuantity, price edits through OverridePrice and
 * ResetPriceFunc, and removal through OnRemove. The component itself never assigns to the line;
 * after each callback it re-reads Line to refresh its drafts and shows any returned error beneath
 * the controls. Quantity text and price text live in private drafts, so invalid typing can be
 * reverted or corrected without touching the line. Starting a price edit sets a flag that the
 * following render pass uses to focus the newly drawn price input.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Modules.Pos.Domain;
using Zenmerix.Desktop.UI.Kit;
using Zenmerix.Desktop.UI.Kit.Components;

namespace Zenmerix.Desktop.Modules.Pos.UI.Components;

/// <summary>
/// One cart line: quantity stepper, line total, inline unit-price override
/// (admin-gated — the caller passes <see cref="CanOverridePrice" />), and an
/// overstock nudge when the quantity exceeds a known <see cref="Available" />
/// — allowed, but the till is honest about it.
/// </summary>
public class CartLineRow : ComponentBase
{
    /// <summary>Scoped-style attribute shared with the component's stylesheet.</summary>
    private const string Scope = "b-gs809rhdqa";

    /// <summary>
    /// Chooses between the inline price editor and the price display.
    /// </summary>
    private bool _editingPrice;
    /// <summary>
    /// One-shot request that OnAfterRenderAsync consumes and clears.
    /// </summary>
    private bool _focusPrice;
    /// <summary>
    /// Message from the last failed callback or invalid price entry; null hides the alert
    /// paragraph. Successful quantity, price and reset actions clear it, as do starting and
    /// cancelling a price edit.
    /// </summary>
    private string _error;
    private ElementReference _priceInput;
    /// <summary>
    /// Text shown in the quantity box, kept apart from Line.Quantity so rejected input can be
    /// snapped back to the real quantity.
    /// </summary>
    private string _qtyDraft = "1";
    /// <summary>
    /// Text of the price editor, seeded by StartPriceEdit and updated on every keystroke.
    /// </summary>
    private string _priceDraft = string.Empty;

    /// <summary>The line.</summary>
    [Parameter, EditorRequired]
    public CartLine Line { get; set; }

    /// <summary>On-hand stock as the till believes it (null = unknown).</summary>
    [Parameter]
    public int? Available { get; set; }

    /// <summary>Whether the operator can change this line's unit price.</summary>
    [Parameter]
    public bool CanOverridePrice { get; set; }

    /// <summary>Whether the register is taking a payment right now.</summary>
    [Parameter]
    public bool Busy { get; set; }

    /// <summary>Sets the quantity, repricing from price lists.</summary>
    [Parameter, EditorRequired]
    public Func<CartLine, int, Task<Result>> SetQuantity { get; set; }

    /// <summary>Overrides the unit price (needs <c>POS Price Override</c>).</summary>
    [Parameter, EditorRequired]
    public Func<CartLine, decimal, Result> OverridePrice { get; set; }

    /// <summary>Reverts an override back to the list price.</summary>
    [Parameter, EditorRequired]
    public Func<CartLine, Result> ResetPriceFunc { get; set; }

    /// <summary>Removes the line from the cart.</summary>
    [Parameter]
    public EventCallback<CartLine> OnRemove { get; set; }

    /// <summary>True when this line wants more than is on hand.</summary>
    private bool Overstocked => !Line.Item.IsService && Available is { } available && Line.Quantity > available;

    /// <summary>
    /// Builds the row from top to bottom: name and total, then the controls (stepper, price,
    /// remove), then the optional overstock and error paragraphs. The integer sequence numbers
    /// identify each frame for Blazor's diffing, so each must stay unique and keep its place within
    /// this method.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "li");
        // Overstocked is false for service items and whenever Available is null; e.g. Quantity 5
        // with Available 3 adds is-over, otherwise the class reads "line " with a trailing space.
        __builder.AddAttribute(1, "class", "line " + (Overstocked ? "is-over" : null));
        // Every element in the row carries this attribute; an element added without it will not
        // pick up the component's styles.
        __builder.AddAttribute(2, Scope);

        // Name and line total.
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "line-top");
        __builder.AddAttribute(5, Scope);
        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", "line-name");
        __builder.AddAttribute(8, Scope);
        __builder.AddContent(9, Line.Item.Name);
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\r\n        ");
        __builder.OpenElement(11, "span");
        __builder.AddAttribute(12, "class", "line-total tabular");
        __builder.AddAttribute(13, Scope);
        // The total is taken from Line.Amounts as given; the row does no arithmetic on it.
        __builder.AddContent(14, MoneyFormat.Amount(Line.Amounts.Total));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n    ");

        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "line-controls");
        __builder.AddAttribute(18, Scope);

        // Quantity stepper.
        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", "qty");
        __builder.AddAttribute(21, "role", "group");
        __builder.AddAttribute(22, "aria-label", "Quantity of " + Line.Item.Name);
        __builder.AddAttribute(23, Scope);

        __builder.OpenElement(24, "button");
        __builder.AddAttribute(25, "type", "button");
        __builder.AddAttribute(26, "class", "btn btn-sm btn-icon");
        __builder.AddAttribute(27, "aria-label", "Decrease quantity");
        // Minus is disabled at quantity 1, so the stepper never goes below one; taking a line out
        // is left to the remove button.
        __builder.AddAttribute(28, "disabled", Busy || Line.Quantity <= 1);
        // The lambda reads Line.Quantity at click time rather than render time, so it steps from
        // whatever the line currently holds.
        __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeQuantityAsync(Line.Quantity - 1)));
        __builder.AddAttribute(30, Scope);
        __builder.OpenComponent<Icon>(31);
        __builder.AddComponentParameter(32, "Name", "minus");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(33, "\r\n            ");

        __builder.OpenElement(34, "input");
        __builder.AddAttribute(35, "class", "input qty-input");
        __builder.AddAttribute(36, "inputmode", "numeric");
        __builder.AddAttribute(37, "aria-label", "Quantity of " + Line.Item.Name);
        // Bound to the draft rather than Line.Quantity so that OnQtyChangedAsync can overwrite
        // rejected text and the next render shows the real quantity again.
        __builder.AddAttribute(38, "value", _qtyDraft);
        // onchange fires when the operator commits the edit (blur or Enter), not on every
        // keystroke, so partly typed numbers are never sent.
        __builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnQtyChangedAsync));
        __builder.AddAttribute(40, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnQtyKeyDownAsync));
        __builder.AddAttribute(41, "disabled", Busy);
        __builder.AddAttribute(42, Scope);
        __builder.CloseElement();
        __builder.AddMarkupContent(43, "\r\n            ");

        __builder.OpenElement(44, "button");
        __builder.AddAttribute(45, "type", "button");
        __builder.AddAttribute(46, "class", "btn btn-sm btn-icon");
        __builder.AddAttribute(47, "aria-label", "Increase quantity");
        __builder.AddAttribute(48, "disabled", Busy);
        // Plus has no upper bound here; any limit is up to SetQuantity.
        __builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeQuantityAsync(Line.Quantity + 1)));
        __builder.AddAttribute(50, Scope);
        __builder.OpenComponent<Icon>(51);
        __builder.AddComponentParameter(52, "Name", "plus");
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();

        // Unit price: inline editor or display with override controls.
        if (_editingPrice)
        {
            // Edit mode: the input plus Set and Cancel replace the price display until a commit
            // succeeds or the edit is cancelled.
            __builder.OpenElement(53, "div");
            __builder.AddAttribute(54, "class", "price-edit");
            __builder.AddAttribute(55, Scope);

            __builder.OpenElement(56, "input");
            __builder.AddAttribute(57, "class", "input price-input");
            __builder.AddAttribute(58, "inputmode", "decimal");
            __builder.AddAttribute(59, "aria-label", "Unit price for " + Line.Item.Name);
            __builder.AddAttribute(60, "value", _priceDraft);
            // oninput keeps _priceDraft current on every keystroke, so an Enter press handled by
            // OnPriceKeyDown commits exactly what is typed even though no change event has fired
            // yet.
            __builder.AddAttribute(61, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _priceDraft = e.Value?.ToString() ?? string.Empty;
            }));
            __builder.AddAttribute(62, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnPriceKeyDown));
            __builder.AddAttribute(63, Scope);
            // Captures the live input so OnAfterRenderAsync can focus it once it is in the page.
            __builder.AddElementReferenceCapture(64, value => _priceInput = value);
            __builder.CloseElement();
            __builder.AddMarkupContent(65, "\r\n                ");

            __builder.OpenElement(66, "button");
            __builder.AddAttribute(67, "type", "button");
            __builder.AddAttribute(68, "class", "btn btn-sm btn-primary");
            __builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CommitPrice));
            __builder.AddAttribute(70, Scope);
            __builder.AddContent(71, "Set");
            __builder.CloseElement();
            __builder.AddMarkupContent(72, "\r\n                ");

            __builder.OpenElement(73, "button");
            __builder.AddAttribute(74, "type", "button");
            __builder.AddAttribute(75, "class", "btn btn-sm btn-ghost");
            __builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelPrice));
            __builder.AddAttribute(77, Scope);
            __builder.AddContent(78, "Cancel");
            __builder.CloseElement();

            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(79, "div");
            __builder.AddAttribute(80, "class", "price");
            __builder.AddAttribute(81, Scope);

            __builder.OpenElement(82, "span");
            __builder.AddAttribute(83, "class", "tabular");
            __builder.AddAttribute(84, Scope);
            __builder.AddContent(85, "@ ");
            __builder.AddContent(86, MoneyFormat.Amount(Line.UnitPrice));
            __builder.CloseElement();

            // An overridden line shows the list price struck through beside the current unit
            // price, and this shows even to operators who cannot override.
            if (Line.IsPriceOverridden)
            {
                __builder.OpenElement(87, "s");
                __builder.AddAttribute(88, "class", "muted tabular");
                __builder.AddAttribute(89, "title", "List price");
                __builder.AddAttribute(90, Scope);
                __builder.AddContent(91, MoneyFormat.Amount(Line.Item.ListPrice));
                __builder.CloseElement();

                // Reset appears only for overridden lines and only for operators allowed to
                // override.
                if (CanOverridePrice)
                {
                    __builder.OpenElement(92, "button");
                    __builder.AddAttribute(93, "type", "button");
                    __builder.AddAttribute(94, "class", "btn btn-sm btn-ghost");
                    __builder.AddAttribute(95, "disabled", Busy);
                    __builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetPrice));
                    __builder.AddAttribute(97, Scope);
                    __builder.AddContent(98, "Reset");
                    __builder.CloseElement();
                }
            }

            // The pencil starts an edit whether or not the price is already overridden.
            if (CanOverridePrice)
            {
                __builder.OpenElement(99, "button");
                __builder.AddAttribute(100, "type", "button");
                __builder.AddAttribute(101, "class", "btn btn-sm btn-ghost btn-icon");
                __builder.AddAttribute(102, "aria-label", "Change price of " + Line.Item.Name);
                __builder.AddAttribute(103, "disabled", Busy);
                __builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartPriceEdit));
                __builder.AddAttribute(105, Scope);
                __builder.OpenComponent<Icon>(106);
                __builder.AddComponentParameter(107, "Name", "pencil");
                __builder.CloseComponent();
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        // Remove the line.
        __builder.OpenElement(108, "button");
        __builder.AddAttribute(109, "type", "button");
        __builder.AddAttribute(110, "class", "btn btn-sm btn-ghost btn-icon line-remove");
        __builder.AddAttribute(111, "aria-label", "Remove " + Line.Item.Name);
        __builder.AddAttribute(112, "disabled", Busy);
        // Hands the line back to the parent, which owns the cart; this row keeps no state about
        // removal.
        __builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemove.InvokeAsync(Line)));
        __builder.AddAttribute(114, Scope);
        __builder.OpenComponent<Icon>(115);
        __builder.AddComponentParameter(116, "Name", "trash");
        __builder.CloseComponent();
        __builder.CloseElement();

        __builder.CloseElement();

        // Overstock is a warning, not a block: nothing here stops the quantity from exceeding
        // Available.
        if (Overstocked)
        {
            __builder.OpenElement(117, "p");
            __builder.AddAttribute(118, "class", "line-warn");
            __builder.AddAttribute(119, "role", "status");
            __builder.AddAttribute(120, Scope);
            __builder.OpenComponent<Icon>(121);
            __builder.AddComponentParameter(122, "Name", "alert");
            __builder.AddComponentParameter(123, "Size", 12);
            __builder.CloseComponent();
            __builder.AddMarkupContent(124, "\r\n            ");
            // Available is non-null here because Overstocked requires it. Zero or below reads
            // "None left"; e.g. Available 2 with Quantity 3 reads "Only 2 left by this till's
            // count".
            __builder.AddContent(125, Available <= 0
                ? "None left by this till's count"
                : $"Only {Available} left by this till's count");
            __builder.AddMarkupContent(126, " — stock may be out of date offline.\r\n        ");
            __builder.CloseElement();
        }

        // Uses role alert so failures are announced, unlike the overstock note's status role.
        if (_error != null)
        {
            __builder.OpenElement(127, "p");
            __builder.AddAttribute(128, "class", "line-error");
            __builder.AddAttribute(129, "role", "alert");
            __builder.AddAttribute(130, Scope);
            __builder.AddContent(131, _error);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// Runs whenever the parent passes parameters, resetting the quantity box to Line.Quantity and
    /// discarding any uncommitted text typed there.
    /// </summary>
    protected override void OnParametersSet() =>
        _qtyDraft = Line.Quantity.ToString(CultureInfo.InvariantCulture);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The price input only exists after the render that follows StartPriceEdit, so focus is
        // applied here rather than in the click handler. The flag is cleared before awaiting so
        // that later renders do not pull focus back again.
        if (_focusPrice)
        {
            _focusPrice = false;
            try
            {
                await _priceInput.FocusAsync();
            }
            catch (InvalidOperationException)
            {
                // The input left the tree between queuing the edit and the
                // focus landing (a fast second action) — nothing to do.
            }
        }
    }

    private async Task OnQtyChangedAsync(ChangeEventArgs e)
    {
        _qtyDraft = e.Value?.ToString() ?? string.Empty;
        // NumberStyles.None accepts digits only: "12" requests 12, while "0", "-3", " 4", "1,000"
        // and "2.5" all fail and the box reverts to the current quantity.
        if (int.TryParse(_qtyDraft, NumberStyles.None, CultureInfo.InvariantCulture, out var quantity) &&
            quantity >= 1)
        {
            await ChangeQuantityAsync(quantity);
        }
        else
        {
            _qtyDraft = Line.Quantity.ToString(CultureInfo.InvariantCulture);
        }
    }

    private async Task OnQtyKeyDownAsync(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "ArrowUp":
                await ChangeQuantityAsync(Line.Quantity + 1);
                break;
            // ArrowDown stops at 1, matching the disabled minus button; any other key falls
            // through without effect.
            case "ArrowDown" when Line.Quantity > 1:
                await ChangeQuantityAsync(Line.Quantity - 1);
                break;
        }
    }

    private async Task ChangeQuantityAsync(int quantity)
    {
        // The parent decides and reprices; afterwards the draft is reloaded from Line.Quantity
        // whether or not the call succeeded, so a refused change shows the quantity the line still
        // has.
        var result = await SetQuantity(Line, quantity);
        _error = result.IsSuccess ? null : result.Error.Message;
        _qtyDraft = Line.Quantity.ToString(CultureInfo.InvariantCulture);
    }

    private void StartPriceEdit()
    {
        // "0.##" in invariant culture gives at most two decimals with a dot: 12.50 becomes "12.5",
        // 12.00 becomes "12", 3.456 becomes "3.46".
        _priceDraft = Line.UnitPrice.ToString("0.##", CultureInfo.InvariantCulture);
        _editingPrice = true;
        // Asks for focus on the input that the next render will create; OnAfterRenderAsync carries
        // it out.
        _focusPrice = true;
        _error = null;
    }

    private void OnPriceKeyDown(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "Enter":
                CommitPrice();
                break;
            case "Escape":
                CancelPrice();
                break;
        }
    }

    private void CommitPrice()
    {
        // Unparseable text keeps the editor open with a message and never reaches OverridePrice.
        if (MoneyFormat.Parse(_priceDraft) is not { } price)
        {
            _error = "Enter a valid price.";
            return;
        }

        var result = OverridePrice(Line, price);
        // On refusal the editor stays open and the draft is kept, so the operator can correct it
        // or cancel.
        if (result.IsSuccess)
        {
            _editingPrice = false;
            _error = null;
        }
        else
        {
            _error = result.Error.Message;
        }
    }

    private void CancelPrice()
    {
        // The draft is left as it is; StartPriceEdit reseeds it from the unit price next time.
        _editingPrice = false;
        _error = null;
    }

    private void ResetPrice()
    {
        // Reachable only from display mode, so there is no editor state to close here.
        var result = ResetPriceFunc(Line);
        _error = result.IsSuccess ? null : result.Error.Message;
    }
}
