using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.Modules.Customers.Persistence;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Payloads;

namespace Zenmerix.Desktop.Modules.Customers.Sync;

/// <summary>
/// Applies the server's answer for an uploaded new customer to the local row: an acknowledged
/// create records the server's customer id, a rejected one records the rejection code and message.
/// </summary>
internal sealed class CustomerCreateResultHandler : IOutboxResultHandler
{
    /// <summary>Key in the result's server refs that carries the new customer's server id.</summary>
    public const string CustomerIdRef = "customerId";

    private readonly ILogger<CustomerCreateResultHandler> _log;

    public CustomerCreateResultHandler(ILogger<CustomerCreateResultHandler> log) => _log = log;

    public string OperationType => OperationTypes.CustomerCreateV1;

    public async Task OnAcknowledgedAsync(OutboxOperationInfo operation, OperationResult result,
        IWriteScope scope, CancellationToken ct)
    {
        var customer = await FindAsync(operation, scope, ct);
        if (customer == null) return;

        // An id that does not parse leaves any earlier ServerId unchanged.
        if (result.ServerRefs.TryGetValue(CustomerIdRef, out var id)
            && long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var serverId)
            && serverId > 0)
            customer.ServerId = serverId;

        customer.Status = CustomerSyncState.Synced;
        customer.SyncedAtUtc = scope.UtcNow;
        customer.RejectionCode = null;
        customer.RejectionMessage = null;
    }

    public async Task OnRejectedAsync(OutboxOperationInfo operation, OperationResult result,
        IWriteScope scope, CancellationToken ct)
    {
        var customer = await FindAsync(operation, scope, ct);
        if (customer == null) return;

        // The row is kept so the till can show why the server refused it.
        customer.Status = CustomerSyncState.Rejected;
        customer.RejectionCode = Truncate(result.Code, 64);
        customer.RejectionMessage = Truncate(result.Message, 1000);
        customer.SyncedAtUtc = null;
    }

    /// <summary>
    /// Finds the local customer by the operation's OpId, falling back to the ClientId carried in
    /// the operation's payload.
    /// </summary>
    private async Task<LocalCustomer?> FindAsync(OutboxOperationInfo operation, IWriteScope scope, CancellationToken ct)
    {
        var set = scope.Db.Set<LocalCustomer>();
        var customer = await set.FirstOrDefaultAsync(c => c.CreateOpId == operation.OpId, ct);
        if (customer != null) return customer;

        try
        {
            if (operation.PayloadJson is { } json)
                customer = await set.FindAsync(new object[] { SyncJson.Deserialize<CustomerCreateV1>(json).ClientId }, ct);
        }
        catch (JsonException)
        {
        }

        if (customer == null)
            _log.LogWarning("No local customer for customer.create.v1 {OpId}", operation.OpId);
        return customer;
    }

    private static string? Truncate(string? s, int max) => s == null ? null
        : s.Length <= max ? s : s[..max];
}
