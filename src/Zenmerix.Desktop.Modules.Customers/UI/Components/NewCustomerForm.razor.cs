using Microsoft.AspNetCore.Components;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Modules.Customers.Application;

namespace Zenmerix.Desktop.Modules.Customers.UI.Components;

/// <summary>
/// Adds a customer on this till through <see cref="ICreateCustomer"/>, online or not. A refused
/// create shows its message, beside the field when the error names one; a created customer is
/// handed to <see cref="OnCreated"/>.
/// </summary>
public partial class NewCustomerForm
{
    /// <summary>Prefills the name, e.g. with what the cashier typed into the picker.</summary>
    [Parameter] public string? InitialName { get; set; }

    /// <summary>Raised with the stored customer, still pending sync.</summary>
    [Parameter] public EventCallback<CustomerSummary> OnCreated { get; set; }

    [Parameter] public EventCallback OnCancel { get; set; }

    [Inject] private ICreateCustomer Create { get; set; } = default!;

    private string _name = string.Empty;
    private string? _company;
    private string? _phone;
    private string? _email;
    private string? _address;
    private Error? _error;
    private bool _busy;

    protected override void OnInitialized() => _name = InitialName?.Trim() ?? string.Empty;

    private async Task SubmitAsync()
    {
        // A second submit while the first is saving would queue the same customer twice.
        if (_busy) return;
        _busy = true;
        _error = null;
        try
        {
            var result = await Create.ExecuteAsync(new NewCustomer(_name, _company, _phone, _email, _address));
            if (!result.IsSuccess)
            {
                _error = result.Error;
                return;
            }
            await OnCreated.InvokeAsync(result.Value);
        }
        finally
        {
            _busy = false;
        }
    }

    private string? FieldMessage(string field) =>
        _error?.Fields is { } fields && fields.TryGetValue(field, out var message) ? message : null;

    private string? Invalid(string field) => FieldMessage(field) is null ? null : "true";
}
