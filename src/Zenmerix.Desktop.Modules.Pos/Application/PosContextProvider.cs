/*
 * Builds the till's sale context from reference data and the customer directory. It picks a
 * currency, collects the non-cash payment types, and reads two settings flags with fallbacks.
 */
using Zenmerix.Desktop.Application.ReferenceData;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Desktop.Modules.Pos.Application;

internal sealed class PosContextProvider : IPosContextProvider
{
    private readonly IReferenceData _reference;
    private readonly ICustomerDirectory _customers;

    public PosContextProvider(IReferenceData reference, ICustomerDirectory customers)
    {
        _reference = reference;
        _customers = customers;
    }

    public async Task<PosContext> GetAsync(CancellationToken ct = default)
    {
        var settings = await _reference.GetSettingsAsync(ct);
        var currencies = await _reference.GetCurrenciesAsync(ct);
        var paymentTypes = await _reference.GetPaymentTypesAsync(ct);

        // Prefers the currency whose id matches the settings default, then one flagged IsDefault;
        // with neither, the code and id passed on are null.
        var currency = currencies.FirstOrDefault(c => c.Id == settings?.DefaultCurrencyId)
                       ?? currencies.FirstOrDefault(c => c.IsDefault);

        // Drops blank names and any named Cash, compared trimmed and ignoring case, then sorts by
        // name.
        var manual = paymentTypes
            .Where(p => !string.IsNullOrWhiteSpace(p.Name) && !string.Equals(p.Name.Trim(), "Cash", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var walkIn = await _customers.GetWalkInAsync(ct);

        return new PosContext(
            currency?.Code,
            currency?.Id,
            settings?.CreditSalesEnabled ?? false,
            settings?.PhysicalStockEnabled ?? true,
            manual,
            walkIn);
    }
}
