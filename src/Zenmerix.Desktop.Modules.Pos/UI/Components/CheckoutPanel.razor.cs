/*
 * Code-behind for a Blazor checkout panel that combines the operator's cash entry, manual tender
 * rows and on-credit choice into one tender list. It previews that list through
 * TenderCalculator.Settle on every read. The derived properties form a chain: manual rows reduce
 * what is due, cash is applied against the remainder, and any leftover becomes change or a short
 * amount. Submitting first probes stock, and any shortfalls hold the panel until the operator
 * confirms the oversell or cancels. A successful checkout raises OnCompleted, while _busy blocks a
 * second submission and the focus flags are consumed after the next render.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.Modules.Pos.Application;
using Zenmerix.Desktop.Modules.Pos.Domain;
using Zenmerix.Desktop.UI.Kit;

namespace Zenmerix.Desktop.Modules.Pos.UI.Components;

public partial class CheckoutPanel
{

    private bool _onCredit;
    private bool _addingManual;
    private long _manualTypeId;
    private string? _manualError;
    private string? _error;
    private bool _busy;
    private bool _focusManual;
    private ElementReference _cashInput;
    private ElementReference _manualRefInput;
    /// <summary>
    /// Holds only the accepted non-cash tenders; cash is appended when Tenders is built.
    /// </summary>
    private readonly List<TenderInput> _manual = [];

    /// <summary>
    /// Raw text as typed or keyed in. It is parsed on every read, so text that is unparsable or not
    /// positive counts as zero cash.
    /// </summary>
    private string _cashText = string.Empty;
    private string _manualAmount = string.Empty;
    private string _manualReference = string.Empty;
    /// <summary>
    /// Starts true so the cash box takes focus after the first render whenever something is due.
    /// </summary>
    private bool _focusCash = true;
    /// <summary>
    /// Non-empty while the oversell confirmation is showing, which also disables Escape.
    /// </summary>
    private IReadOnlyList<StockShortfall> _shortfalls = [];

    [Parameter, EditorRequired]
    public PosTerminal Terminal { get; set; } = default!;

    [Parameter, EditorRequired]
    public PosContext Context { get; set; } = default!;

    [Parameter]
    public EventCallback OnBack { get; set; }

    [Parameter]
    public EventCallback<CheckoutResult> OnCompleted { get; set; }

    // --- Money maths, all recomputed from the two inputs on every render ---------

    private decimal GrandTotal => Terminal.Cart.Totals.GrandTotal;

    private decimal ManualTotal => _manual.Sum(m => m.Amount);

    /// <summary>
    /// Clamped so manual rows above the grand total never give a negative remainder.
    /// </summary>
    private decimal RemainingAfterManual => Math.Max(0m, GrandTotal - ManualTotal);

    private decimal CashTendered =>
        MoneyFormat.Parse(_cashText) is { } tendered && tendered > 0 ? tendered : 0m;

    /// <summary>
    /// Example: grand total 50, manual 20, cash 40 gives remaining 30, applied 30, change 10 and
    /// short 0; with cash 10 instead, applied is 10 and short is 20.
    /// </summary>
    private decimal CashApplied => Math.Min(CashTendered, RemainingAfterManual);

    private decimal Change => CashTendered - CashApplied;

    private decimal Short => Math.Max(0m, RemainingAfterManual - CashApplied);

    /// <summary>
    /// With no cash typed, cash is still shown as active by default until a manual row, manual
    /// entry or credit is chosen.
    /// </summary>
    private bool CashActive => CashTendered > 0 || (_manual.Count == 0 && !_addingManual && !_onCredit);

    // --- Composing the attempt ----------------------------------------------------

    private IReadOnlyList<TenderInput> Tenders =>
        CashTendered > 0 ? _manual.Append(TenderInput.Cash(CashTendered)).ToList() : _manual.ToList();

    /// <summary>
    /// The customer counts as walk-in by its own flag or by matching the context's walk-in Ref;
    /// this is null when no customer is selected.
    /// </summary>
    private CreditCustomer? CreditCustomer => Terminal.Customer is { } customer
        ? new CreditCustomer(
            customer.IsWalkIn || (Context.WalkIn is not null && customer.Ref == Context.WalkIn.Ref),
            customer.CreditAllowed)
        : null;

    private Result<TenderSettlement> Preview => TenderCalculator.Settle(
        GrandTotal, Tenders, _onCredit, Context.CreditSalesEnabled, CreditCustomer);

    /// <summary>Why the amount still can't be taken, once the operator has entered something.</summary>
    private string? HintError => Preview is { IsSuccess: false } failure
                                 && failure.Error.Code is not "insufficient_payment"
                                 && (Tenders.Count > 0 || _onCredit)
        ? failure.Error.Message
        : null;

    /// <summary>
    /// Preview is recomputed on each read, so the submit state follows every keystroke and toggle.
    /// </summary>
    private bool CanSubmit => !_busy && !Terminal.Cart.IsEmpty && Preview.IsSuccess;

    private string SubmitLabel => _busy ? "Completing…"
        : _onCredit && Short > 0 ? $"Complete — {MoneyFormat.Format(Short, Context.CurrencyCode)} on credit"
        : GrandTotal == 0 ? "Complete sale"
        : $"Collect {MoneyFormat.Format(GrandTotal, Context.CurrencyCode)}";

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is cleared before awaiting so later renders don't refocus, and a focus failure
        // is ignored rather than breaking the render.
        if (_focusCash && RemainingAfterManual > 0)
        {
            _focusCash = false;
            try
            {
                await _cashInput.FocusAsync();
            }
            catch (InvalidOperationException)
            {
            }
        }

        if (_focusManual)
        {
            _focusManual = false;
            try
            {
                await _manualRefInput.FocusAsync();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>F9 from the screen's keymap — the same path the button takes.</summary>
    public Task SubmitFromHotkeyAsync() => CanSubmit ? SubmitAsync() : Task.CompletedTask;

    private async Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        // Back is taken only when nothing is in flight and neither the oversell prompt nor manual
        // entry is open.
        if (e.Key == "Escape" && !_busy && _shortfalls.Count == 0 && !_addingManual)
        {
            await OnBack.InvokeAsync();
        }
    }

    // --- Inputs ---

    private void OnCustomerChanged(CustomerSummary customer)
    {
        Terminal.SetCustomer(customer);
        _error = null;
    }

    private void OnCashInput(ChangeEventArgs e)
    {
        _cashText = e.Value?.ToString() ?? string.Empty;
        _error = null;
    }

    private void SetCash(decimal amount)
    {
        // "0.##" with invariant culture keeps at most two decimals, for example 12.5m becomes
        // "12.5".
        _cashText = amount.ToString("0.##", CultureInfo.InvariantCulture);
        _error = null;
    }

    private void AppendCashDigit(char digit)
    {
        // Keypad entry is capped at 12 characters.
        if (_cashText.Length >= 12)
        {
            return;
        }

        // A lone "0" is replaced, not prefixed, so keying 0 then 5 gives "5".
        _cashText = (_cashText == "0" ? string.Empty : _cashText) + digit;
        _error = null;
    }

    private void CashBackspace()
    {
        if (_cashText.Length > 0)
        {
            _cashText = _cashText[..^1];
        }
    }

    private void FocusCash() => _focusCash = true;

    // --- Manual tender rows ---

    private void StartManual()
    {
        _addingManual = true;
        _manualError = null;
        // Defaults to the first manual payment type, or 0 when there is none, which AddManual then
        // rejects as unchosen.
        _manualTypeId = Context.ManualPaymentTypes.FirstOrDefault()?.Id ?? 0;
        // The amount is prefilled with what is still due after the earlier manual rows.
        _manualAmount = RemainingAfterManual.ToString("0.##", CultureInfo.InvariantCulture);
        _manualReference = string.Empty;
        _focusManual = true;
    }

    private void OnManualKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            AddManual();
        }
        else if (e.Key == "Escape")
        {
            _addingManual = false;
        }
    }

    private void AddManual()
    {
        var type = Context.ManualPaymentTypes.FirstOrDefault(p => p.Id == _manualTypeId);
        var amount = MoneyFormat.Parse(_manualAmount);
        // Only the first failing rule is reported. The amount may not exceed the remainder because
        // change is given only in cash.
        if (type is null)
        {
            _manualError = "Choose how the customer paid.";
        }
        else if (amount is not { } value || value <= 0)
        {
            _manualError = "Enter the amount paid.";
        }
        else if (string.IsNullOrWhiteSpace(_manualReference))
        {
            _manualError = "Enter the slip or transaction reference.";
        }
        else if (value > RemainingAfterManual)
        {
            _manualError = "That's more than what's due — change is only given in cash.";
        }
        else
        {
            _manual.Add(TenderInput.Manual(type.Id, type.Name, value, _manualReference.Trim()));
            _addingManual = false;
            _manualError = null;

            // The cash total may already cover what the manual tenders left.
            if (CashTendered > RemainingAfterManual && RemainingAfterManual == 0)
            {
                _cashText = string.Empty;
            }

            // Focus returns to cash only if something is still due.
            _focusCash = RemainingAfterManual > 0;
        }
    }

    private void ToggleCredit()
    {
        _onCredit = !_onCredit;
        _error = null;
    }

    // --- Completing ---

    private async Task SubmitAsync()
    {
        if (!CanSubmit)
        {
            return;
        }

        _busy = true;
        _error = null;
        try
        {
            // Stock is probed first. Shortfalls open the confirmation and stop here, and finally
            // still resets _busy.
            var shortfalls = await Terminal.CheckStockAsync();
            if (shortfalls.Count > 0)
            {
                _shortfalls = shortfalls;
                return;
            }

            await CompleteAsync(confirmOversell: false);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ConfirmOversellAsync()
    {
        _busy = true;
        try
        {
            // Clearing first closes the prompt; CompleteAsync may fill it again.
            _shortfalls = [];
            await CompleteAsync(confirmOversell: true);
        }
        finally
        {
            _busy = false;
        }
    }

    private void CancelOversell() => _shortfalls = [];

    private async Task CompleteAsync(bool confirmOversell)
    {
        // Tenders and _onCredit are read at call time, so they reflect the inputs as they stand
        // now.
        var result = await Terminal.CheckoutAsync(Tenders, _onCredit, confirmOversell);
        if (result.IsSuccess)
        {
            await OnCompleted.InvokeAsync(result.Value);
            return;
        }

        // The checkout itself refused an unconfirmed oversell, so the shortfalls are re-probed and
        // shown again for confirmation.
        if (result.Error.Code == "oversell_unconfirmed")
        {
            // Stock moved on since the probe: show what's actually short now.
            _shortfalls = await Terminal.CheckStockAsync();
            return;
        }

        // Other failures stay on the panel as an error; the shortfall prompt is untouched.
        _error = result.Error.Message;
    }
}
