using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Zenmerix.Desktop.UI.Kit.Components;

/// <summary>
/// A secure PIN pad: a row of masked dots showing how many digits have been entered, plus the virtual <see
/// cref="Keypad"/>. The digits flow out through <see cref="ValueChanged"/> and <see cref="OnSubmit"/>.
///
/// <para>The element is focusable and listens for the digits of the number row and the numeric keypad, backspace, escape
/// (clears) and enter (submits a full PIN). The built-in keypad does the same, so the component works by click, by touch
/// and from the keyboard; a full PIN on desktop is just typing — no need to reach for the mouse.</para>
///
/// <para>The dots are announced to assistive technology as "given of total" digits entered.</para>
/// </summary>
public partial class PinPad : ComponentBase
{
    /// <summary>The digits entered so far.</summary>
    [Parameter] public string Value { get; set; } = string.Empty;

    /// <summary>The PIN's expected length. Shown as that many dots; filling them all can auto-submit.</summary>
    [Parameter] public int Length { get; set; } = 4;

    /// <summary>Raised with the new <see cref="Value"/> after each digit, backspace or clear.</summary>
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    /// <summary>Label for the dots, read above the dots and tied to them as their accessible name.</summary>
    [Parameter] public string Label { get; set; } = "Enter your PIN";

    /// <summary>The complete PIN — when the final digit lands (see <see cref="SubmitWhenComplete"/>) or on Enter with all digits entered. Partial ones stay in <see cref="Value"/>.</summary>
    [Parameter] public EventCallback<string> OnSubmit { get; set; }

    /// <summary>Makes the component deaf to keys and taps and disables the keypad.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>The host's pin-error message — a wrong PIN, an expired one, a lockout. Drives the <c>aria-describedby</c> and the dots' error tint.</summary>
    [Parameter] public string Error { get; set; }

    /// <summary>Bump this when <see cref="Error"/> stays the same between attempts — a wrong PIN twice in a row still has to shake the second time.</summary>
    [Parameter] public int ErrorVersion { get; set; }

    /// <summary>Grabs focus on first render, so the element receives the digits without a click.</summary>
    [Parameter] public bool AutoFocus { get; set; } = true;

    /// <summary>When <c>true</c>, a full <see cref="Value"/> is submitted as soon as the last digit lands. Turn it off for a "Confirm new PIN" step, so the second entry has to go through the caller's Submit button.</summary>
    [Parameter] public bool SubmitWhenComplete { get; set; } = true;

    /// <summary>Extra classes on the pad element. The kit's own classes come first.</summary>
    [Parameter] public string Class { get; set; }

    private ElementReference _element;
    /// <summary>
    /// Random suffixes keep the label and error ids unique when several pads share a page, so
    /// aria-labelledby and aria-describedby point at this instance only.
    /// </summary>
    private readonly string _labelId = "pin-" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _errorId = "pinerr-" + Guid.NewGuid().ToString("N")[..8];
    private bool _hasError => !string.IsNullOrEmpty(Error);
    private string _lastError;
    /// <summary>
    /// Starts at -1 so the first render with an error shakes, even when the host passes
    /// ErrorVersion 0.
    /// </summary>
    private int _lastErrorVersion = -1;
    private int _shakeKey;
    private bool _shake;

    protected override void OnParametersSet()
    {
        // Shake only on a new message or a bumped ErrorVersion; an unrelated re-render with the
        // same error must not replay the animation.
        if (_hasError && (Error != _lastError || ErrorVersion != _lastErrorVersion))
        {
            _shake = true;
            // The dots container is keyed on this counter, so a new value makes Blazor rebuild the
            // element and the CSS shake restarts even if is-shaking was already set.
            _shakeKey++;
        }
        // Clearing the error also clears the shake, so a later error with the same text still
        // counts as new via _lastError.
        if (!_hasError)
            _shake = false;

        _lastError = Error;
        _lastErrorVersion = ErrorVersion;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && AutoFocus)
        {
            // Focus can throw InvalidOperationException when the element is not attached or
            // rendering is not interactive; failing to focus is ignored.
            try { await _element.FocusAsync(); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>Sends the pad the keyboard, as if it had been clicked.</summary>
    public async Task FocusAsync()
    {
        try { await _element.FocusAsync(); }
        catch (InvalidOperationException) { }
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (Disabled)
            return;

        // Key is a single character for both the number row and the numeric keypad with NumLock
        // on, so one test covers both; named keys like "Enter" fail the length check.
        if (e.Key.Length == 1 && char.IsAsciiDigit(e.Key[0]))
            await AppendAsync(e.Key[0]);
        else if (e.Key == "Backspace")
            await BackspaceAsync();
        else if (e.Key == "Escape")
            await ClearAsync();
        else if (e.Key == "Enter" && Value.Length == Length)
            await OnSubmit.InvokeAsync(Value);
    }

    private async Task AppendAsync(char digit)
    {
        // Extra digits past Length are dropped, so Value never grows beyond Length.
        if (Disabled || Value.Length >= Length)
            return;
        var next = Value + digit;
        Value = next;
        // ValueChanged is raised before OnSubmit, so a bound host already holds the full PIN when
        // submit runs.
        await ValueChanged.InvokeAsync(next);
        if (SubmitWhenComplete && next.Length == Length)
            await OnSubmit.InvokeAsync(next);
    }

    private async Task BackspaceAsync()
    {
        // Backspace on an empty value raises no ValueChanged.
        if (Disabled || Value.Length == 0)
            return;
        Value = Value[..^1];
        await ValueChanged.InvokeAsync(Value);
    }

    private async Task ClearAsync()
    {
        if (Disabled)
            return;
        Value = string.Empty;
        await ValueChanged.InvokeAsync(Value);
    }
}
