/*
 * Adds a customer on this device and queues it for the server. ExecuteAsync first checks that a
 * cashier is signed in and has CustomerInfo, then validates the fields and builds a
 * CustomerCreateV1 payload. Inside one ILocalDatabase write scope, it enqueues that payload to the
 * outbox and stores a LocalCustomer row that points at the queued op. The caller gets the stored
 * row back as a summary.
 */
using System.Runtime.CompilerServices;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Core.Ids;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Modules.Customers.Domain;
using Zenmerix.Desktop.Modules.Customers.Persistence;
using Zenmerix.Sync.Contracts.Payloads;

namespace Zenmerix.Desktop.Modules.Customers.Application;

/// <summary>
/// Creates a local customer: validates, then in one tx inserts the row + its
/// <c>customer.create.v1</c> outbox op, then requests a sync.
/// Gated on <c>CustomerInfo</c>.
/// Internal sealed on purpose - consumers must use ICreateCustomer.ExecuteAsync().
/// </summary>
internal sealed class CreateCustomerUseCase : ICreateCustomer
{
    private readonly ILocalDatabase _db;
    private readonly ICurrentSession _session;
    private readonly ISyncCoordinator _sync;

    public CreateCustomerUseCase(ILocalDatabase db, ICurrentSession session, ISyncCoordinator sync)
    {
        _db = db;
        _session = session;
        _sync = sync;
    }

    public async Task<Result<CustomerSummary>> ExecuteAsync(NewCustomer input, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);

        var cashier = _session.Current;
        // A locked session counts as signed out even when Current is set, so the permission check
        // below only runs for an active cashier.
        if (cashier is null || _session.IsLocked)
            return Result<CustomerSummary>.Fail("not_signed_in", "Sign in to add a customer.");
        if (!cashier.Has("CustomerInfo"))
            return Result<CustomerSummary>.Fail("forbidden", "You don't have permission to add customers.");

        // Validate returns a ready failure result, or null when every field passes, and that
        // failure is handed back unchanged.
        var bad = CustomerRules.Validate(input.Name, input.CompanyName, input.Phone, input.Email, input.Address);
        if (bad is not null)
            return bad;

        // The ClientId is generated here, before any write, so the outbox payload and the local
        // row carry the same identity.
        var payload = new CustomerCreateV1
        {
            ClientId = Uuid7.NewGuid(),
            Name = input.Name.Trim(),
            CompanyName = CustomerRules.Clean(input.CompanyName),
            Phone = CustomerRules.Clean(input.Phone),
            Email = CustomerRules.Clean(input.Email),
            Address = CustomerRules.Clean(input.Address),
        };

        var row = await _db.WriteAsync(async scope =>
        {
            // The op is enqueued first because its returned id is stored on the row as CreateOpId.
            var opId = await scope.Outbox.EnqueueAsync("customer.create.v1", payload, ct: ct);

            // The row copies the already cleaned payload values, so the local and queued data
            // agree, and it starts as Pending.
            var customer = new LocalCustomer
            {
                ClientId = payload.ClientId,
                Name = payload.Name,
                CompanyName = payload.CompanyName,
                Phone = payload.Phone,
                Email = payload.Email,
                Address = payload.Address,
                CreatedAtUtc = scope.UtcNow,
                CreatedByUserId = cashier.UserId,
                CreateOpId = opId,
                Status = CustomerSyncState.Pending,
            };
            scope.Db.Set<LocalCustomer>().Add(customer);
            return customer;
        }, ct);

        // Sync is requested only after WriteAsync returns, so a thrown write asks for no sync and
        // returns no summary.
        _sync.RequestSync();
        return row.ToSummary();
    }
}
