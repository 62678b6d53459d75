/*
 * Builds the receipt for one sale id. It loads the sale first, then the company, currencies and
 * settings, resolves the currency code and business name, and passes everything to ReceiptBuilder.
 * A missing sale returns null before any reference data is read.
 */
using Zenmerix.Desktop.Application.ReferenceData;
using Zenmerix.Desktop.Application.Session;

namespace Zenmerix.Desktop.Modules.Pos.Application;

internal sealed class ReceiptService : IReceiptService
{
    private readonly ISalesHistory _history;
    private readonly IReferenceData _reference;
    private readonly IDeviceContext _device;

    public ReceiptService(ISalesHistory history, IReferenceData reference, IDeviceContext device)
    {
        _history = history;
        _reference = reference;
        _device = device;
    }

    public async Task<Receipt?> BuildAsync(Guid saleId, CancellationToken ct = default)
    {
        var sale = await _history.GetAsync(saleId, ct);
        if (sale is null)
            return null;

        var company = await _reference.GetCompanyAsync(ct);
        var currencies = await _reference.GetCurrenciesAsync(ct);
        var settings = await _reference.GetSettingsAsync(ct);

        // The sale's own currency wins, then the settings default. If no currency matches that id,
        // or the id is null, the currency flagged IsDefault is used, and the code stays null if
        // neither is found.
        var currencyId = sale.CurrencyId ?? settings?.DefaultCurrencyId;
        var currencyCode = currencies.FirstOrDefault(c => currencyId is not null && c.Id == currencyId)?.Code
                           ?? currencies.FirstOrDefault(c => c.IsDefault)?.Code;

        // The settings tenant name is used unless it is null or blank, in which case the device's
        // tenant name is used.
        return ReceiptBuilder.Build(
            sale,
            company,
            currencyCode,
            _device.DeviceCode,
            string.IsNullOrWhiteSpace(settings?.TenantName) ? _device.TenantName : settings.TenantName);
    }
}
