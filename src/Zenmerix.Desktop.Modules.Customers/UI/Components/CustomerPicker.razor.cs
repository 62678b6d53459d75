using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.UI.Kit.Components;

namespace Zenmerix.Desktop.Modules.Customers.UI.Components;

/// <summary>
/// The shared customer autocomplete: type a name, pick from the dropdown, or create new inline.
///
/// Keyboard-driven because it lives in a cashier's hand: arrows move, Enter picks, Escape closes — and while the
/// dropdown is closed, ArrowDown reopens it.
///
/// <para>The search goes through <see cref="ICustomerDirectory"/> on every keystroke, after a short debounce.</para>
/// </summary>
public partial class CustomerPicker
{
    [Parameter] public CustomerSummary? Selected { get; set; }
    [Parameter] public EventCallback<CustomerSummary?> SelectedChanged { get; set; }

    /// <summary>Gets or sets the aria label for the search input.</summary>
    [Parameter] public string AriaLabel { get; set; } = "Customer";

    /// <summary>Gets or sets the input placeholder text.</summary>
    [Parameter] public string Placeholder { get; set; } = "Search name or phone…";

    /// <summary>Gets or sets a value indicating whether inline creation is available.</summary>
    [Parameter] public bool AllowCreate { get; set; } = true;

    /// <summary>Gets or sets a value indicating whether the picker is disabled.</summary>
    [Parameter] public bool Disabled { get; set; }

    [Inject] private ICurrentSession? Session { get; set; }
    [Inject] private ICustomerDirectory? Directory { get; set; }

    /// <summary>
    /// A per-instance id, so two pickers on one page never share listbox or option ids for
    /// aria-controls and aria-activedescendant.
    /// </summary>
    private readonly string _listId = $"cpk-{Guid.NewGuid().ToString("N")[..8]}";
    private ElementReference _input;

    private string _text = string.Empty;
    private IReadOnlyList<CustomerSummary> _results = Array.Empty<CustomerSummary>();
    private int _active = -1;
    private bool _open;
    private bool _creating;

    /// <summary>
    /// Moves focus into the search box.
    /// </summary>
    /// <remarks>
    /// Best-effort: a picker that has not attached its input yet
    /// (<see cref="InvalidOperationException"/>) simply can't take focus yet, so that failure is
    /// swallowed.
    /// </remarks>
    public async Task FocusAsync()
    {
        try
        {
            await _input.FocusAsync();
        }
        catch (InvalidOperationException) { }
    }

    private async Task OnFocusAsync()
    {
        // Focusing the field *is* the act of wanting to pick one — so show the list without making the cashier type
        // something to get there.
        if (!_open)
        {
            await SearchAsync(immediate: true);
        }
    }

    private async Task OnInputAsync(ChangeEventArgs e)
    {
        _text = e.Value?.ToString() ?? string.Empty;
        await SearchAsync(immediate: false);
    }

    private CancellationTokenSource? _pending;

    private async Task SearchAsync(bool immediate)
    {
        // Every keystroke re-queries; the debounce is there so the dropdown doesn't strobe while someone is mid-word.
        // A newer search cancels the one still pending.
        _pending?.Cancel();
        // Kept in a local so the checks below test this search's token even after a later call
        // replaces _pending.
        var cts = _pending = new CancellationTokenSource();

        try
        {
            if (!immediate)
            {
                // Only typing waits; focus and ArrowDown search at once, since there is no
                // mid-word flicker to avoid.
                await Task.Delay(150, cts.Token);
            }

            var found = await Directory!.SearchAsync(_text, take: 20, cts.Token);
            // This search's own token is checked, not _pending, so a slower result from a search
            // already superseded never overwrites newer results.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            _results = found;
            // The first match starts active so Enter picks it straight away; with no matches -1
            // leaves Enter doing nothing.
            _active = found.Count > 0 ? 0 : -1;
            _open = true;
        }
        catch (OperationCanceledException) { }
    }

    private async Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "ArrowDown":
                if (!_open) await SearchAsync(immediate: true);
                else if (_results.Count > 0) _active = (_active + 1) % _results.Count;
                break;

            case "ArrowUp":
                // Wraps from the first entry, or from no active entry (-1), to the last.
                if (_open && _results.Count > 0) _active = _active <= 0 ? _results.Count - 1 : _active - 1;
                break;

            case "Enter":
                // The range check keeps Enter from indexing past a result list that has changed
                // size.
                if (_open && _active >= 0 && _active < _results.Count)
                    await PickAsync(_results[_active]);
                break;

            case "Escape":
                _open = false;
                break;
        }
    }

    private async Task PickAsync(CustomerSummary customer)
    {
        _open = false;
        // The box comes back empty once the selection is cleared with Change.
        _text = string.Empty;
        await SelectedChanged.InvokeAsync(customer);
    }

    private async Task OnCreatedAsync(CustomerSummary customer)
    {
        _creating = false;
        _text = string.Empty;
        await SelectedChanged.InvokeAsync(customer);
    }

    /// <summary>
    /// A null session or user counts as lacking the permission, so the button stays hidden.
    /// </summary>
    private bool CanCreate => AllowCreate && (Session!.Current?.Has("CustomerInfo") ?? false);

    private Task ClearAsync() => SelectedChanged.InvokeAsync(null);
}
