namespace Zenmerix.Desktop.Modules.Pos.Sync;

using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Pos.Application;
using Zenmerix.Desktop.Modules.Pos.Domain;
using Zenmerix.Desktop.Modules.Pos.Persistence;
using Zenmerix.Sync.Contracts.Payloads;

/// <summary>
/// Applies the server's answer for an uploaded sale to the local copy: an
/// acknowledged sale records the cloud invoice's id, number and warnings, a
/// rejected one records the rejection code and message.
/// </summary>
internal sealed class PosSaleResultHandler : IOutboxResultHandler
{
    /// <summary>Keys in the result's server refs that carry the cloud invoice's id and number.</summary>
    public const string InvoiceIdRef = "invoiceId";
    public const string InvoiceNoRef = "invoiceNo";

    private readonly ILogger<PosSaleResultHandler> _log;

    public PosSaleResultHandler(ILogger<PosSaleResultHandler> log) => _log = log;

    public string OperationType => "pos.sale.v1";

    public async Task OnAcknowledgedAsync(OutboxOperationInfo operation, Zenmerix.Sync.Contracts.OperationResult result,
        IWriteScope scope, CancellationToken ct)
    {
        var sale = await FindAsync(operation, scope, ct);
        if (sale == null) return;

        var warnings = result.Warnings ?? [];
        // A sale counts as SyncedWithWarnings if any warning came back, even when the status
        // string says plain success.
        sale.SyncState = warnings.Count > 0 || result.Status == "AppliedWithWarnings"
            ? SaleSyncState.SyncedWithWarnings : SaleSyncState.Synced;

        // NumberStyles.None rejects signs, whitespace and separators. An id that does not parse
        // leaves any earlier InvoiceId unchanged.
        if (result.ServerRefs.TryGetValue(InvoiceIdRef, out var id)
            && long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var invoiceId))
            sale.InvoiceId = invoiceId;
        // The invoice number is cut to 64 characters. A blank number keeps the previous value.
        if (result.ServerRefs.TryGetValue(InvoiceNoRef, out var no) && !string.IsNullOrWhiteSpace(no))
            sale.InvoiceNo = no.Length > 64 ? no[..64] : no;

        sale.WarningCount = warnings.Count;
        // WarningsJson is null when there are no warnings. This keeps it consistent with
        // WarningCount, which is written from the same list.
        sale.WarningsJson = warnings.Count == 0 ? null
            : JsonSerializer.Serialize(warnings.Select(w => new SaleWarning(w.Code, w.Message)).ToList());

        // Clearing the rejection fields lets a sale rejected earlier and later acknowledged carry
        // no stale rejection.
        sale.RejectionCode = null;
        sale.RejectionMessage = null;
        sale.AcknowledgedAtUtc = scope.UtcNow;
    }

    public async Task OnRejectedAsync(OutboxOperationInfo operation, Zenmerix.Sync.Contracts.OperationResult result,
        IWriteScope scope, CancellationToken ct)
    {
        var sale = await FindAsync(operation, scope, ct);
        if (sale == null) return;

        sale.SyncState = SaleSyncState.Rejected;
        // The code is cut to 64 characters and the message to 1000. Null stays null.
        sale.RejectionCode = Truncate(result.Code, 64);
        sale.RejectionMessage = Truncate(result.Message, 1000);
        // The acknowledgement time is cleared, so a rejected sale never shows one.
        sale.AcknowledgedAtUtc = null;
    }

    /// <summary>
    /// Finds the local sale by the operation's OpId, falling back to the SaleId
    /// carried in the operation's payload.
    /// </summary>
    private async Task<LocalSale?> FindAsync(OutboxOperationInfo operation, IWriteScope scope, CancellationToken ct)
    {
        var set = scope.Db.Set<LocalSale>();
        // The lookup by OpId comes first. The payload fallback is used only when no sale carries
        // this operation's id.
        var sale = await set.FirstOrDefaultAsync(s => s.OpId == operation.OpId, ct);
        if (sale != null) return sale;

        try
        {
            // A payload that cannot be parsed is treated as "not found" and only logged, so the
            // result is still handled without throwing.
            var payload = SyncJson.Deserialize<PosSaleV1>(operation.PayloadJson);
            sale = await set.FindAsync(new object[] { payload.SaleId }, ct);
        }
        catch (Exception e) when (e is JsonException or ArgumentNullException)
        {
        }

        if (sale == null)
            _log.LogWarning("No local sale for pos.sale.v1 {OpId}", operation.OpId);
        return sale;
    }

    private static string? Truncate(string? s, int max) => s == null ? null
        : s.Length <= max ? s : s[..max];
}
