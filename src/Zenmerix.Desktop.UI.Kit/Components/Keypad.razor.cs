using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zenmerix.Desktop.UI.Kit.Components;

/// <summary>
/// On-screen number pad for touch tills: digits 1–9 and 0, a backspace key, and in the bottom-left
/// slot either a "00" key (<see cref="ShowDoubleZero"/>, for cash amounts) or a clear key (when
/// <see cref="OnClear"/> is given, for PINs). It holds no value; each press goes out through its
/// callback.
/// </summary>
public class Keypad : ComponentBase
{
    private static readonly char[] Digits = ['1', '2', '3', '4', '5', '6', '7', '8', '9'];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", Large ? "nx-keypad nx-keypad-lg" : "nx-keypad");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", AriaLabel);
        foreach (var digit in Digits)
        {
            // Keyed by the digit so each button keeps its element across renders.
            builder.OpenElement(4, "button");
            builder.SetKey(digit);
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "nx-key");
            builder.AddAttribute(7, "disabled", Disabled);
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDigit.InvokeAsync(digit)));
            builder.AddContent(9, digit);
            builder.CloseElement();
        }
        if (ShowDoubleZero)
        {
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "nx-key");
            builder.AddAttribute(13, "disabled", Disabled);
            // "00" is two zero digits in a row, so the host needs no extra callback for it.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoubleZeroAsync));
            builder.AddContent(15, "00");
            builder.CloseElement();
        }
        else if (OnClear.HasDelegate)
        {
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", "nx-key nx-key-action");
            builder.AddAttribute(19, "disabled", Disabled);
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnClear.InvokeAsync()));
            builder.AddContent(21, "Clear");
            builder.CloseElement();
        }
        else
        {
            // Keeps 0 in the middle column when the bottom-left slot has no key.
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "nx-key-spacer");
            builder.AddAttribute(24, "aria-hidden", "true");
            builder.CloseElement();
        }
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "class", "nx-key");
        builder.AddAttribute(28, "disabled", Disabled);
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDigit.InvokeAsync('0')));
        builder.AddContent(30, "0");
        builder.CloseElement();
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "nx-key nx-key-action");
        builder.AddAttribute(34, "aria-label", "Backspace");
        builder.AddAttribute(35, "disabled", Disabled);
        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnBackspace.InvokeAsync()));
        builder.AddContent(37, "⌫");
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task DoubleZeroAsync()
    {
        await OnDigit.InvokeAsync('0');
        await OnDigit.InvokeAsync('0');
    }

    /// <summary>Bigger keys, for the lock screen's PIN entry.</summary>
    [Parameter]
    public bool Large { get; set; }
    /// <summary>Disables every key, e.g. while the host is busy.</summary>
    [Parameter]
    public bool Disabled { get; set; }
    /// <summary>Accessible name of the key group.</summary>
    [Parameter]
    public string? AriaLabel { get; set; }
    /// <summary>Shows a "00" key, sent as two zero digits.</summary>
    [Parameter]
    public bool ShowDoubleZero { get; set; }
    /// <summary>Raised with the digit pressed.</summary>
    [Parameter]
    public EventCallback<char> OnDigit { get; set; }
    [Parameter]
    public EventCallback OnBackspace { get; set; }
    /// <summary>When given (and <see cref="ShowDoubleZero"/> is off), a clear key shows.</summary>
    [Parameter]
    public EventCallback OnClear { get; set; }
}
