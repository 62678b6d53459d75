using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Entities;
using Zenmerix.Sync.Contracts.Payloads;
using Zenmerix.Desktop.Tests.TestSupport;
using static Zenmerix.Desktop.Tests.TestSupport.TillHost;

namespace Zenmerix.Desktop.Tests.Customers;

public sealed class CustomerTests
{
    /// <summary>
    /// Builds an upsert change whose customer DTO carries the same id as the change.
    /// </summary>
    private static EntityChange Customer(long id, string name, string? phone = null, bool walkIn = false) =>
        Upsert(SyncEntities.Customer, id, new CustomerSyncDto { Id = id, Name = name, Phone = phone, IsWalkIn = walkIn });

    [Fact]
    public async Task Customer_handler_applies_deletes_and_prunes_and_search_leaves_out_the_walk_in()
    {
        await using var host = await StartAsync();
        // Generation 1 loads four customers, one of them the walk-in.
        await host.ApplyAsync(SyncEntities.Customer, 1,
            Customer(1, "Ama Mensah"), Customer(2, "Walk-in", walkIn: true), Customer(3, "Kofi Owusu"), Customer(4, "Yaw Darko"));
        // Generation 2, a complete snapshot: 1 changed, 3 deleted, 4 not sent.
        await host.ApplyAsync(SyncEntities.Customer, 2,
            Customer(1, "Ama Mensah", phone: "0244000001"), Customer(2, "Walk-in", walkIn: true), Delete(SyncEntities.Customer, 3));
        // Pruning at generation 2 removes customer 4, which that snapshot did not send. Customer 3
        // is already gone by its delete, and the walk-in survives but is left out of search.
        await host.PruneAsync(2);

        var directory = host.Get<ICustomerDirectory>();
        var all = await directory.SearchAsync("");
        Assert.Equal("0244000001", Assert.Single(all).Phone);
        // Search ignores case, and a server customer's ref is built from its server id.
        Assert.Equal(CustomerRef.Server(1), (await directory.SearchAsync("AMA")).Single().Ref);
        Assert.Equal(CustomerRef.Server(2), (await directory.GetWalkInAsync())?.Ref);
    }

    [Fact]
    public async Task Creating_a_customer_stores_it_and_queues_one_create_operation()
    {
        await using var till = await EnrolledAsync();
        // With the server offline, the create operation stays in the outbox instead of being sent.
        till.Server!.Offline = true;

        var created = await till.Get<ICreateCustomer>().ExecuteAsync(new NewCustomer(" Esi Boateng ", Phone: "0201234567", Email: "esi@example.com"));

        Assert.True(created.IsSuccess, created.Error?.Message);
        var customer = created.Value;
        // The surrounding spaces in the name are trimmed, and a new customer is local and pending
        // until the server answers.
        Assert.Equal(("Esi Boateng", CustomerSyncState.Pending, true), (customer.Name, customer.SyncState, customer.IsLocal));
        var directory = till.Get<ICustomerDirectory>();
        Assert.Equal(customer, Assert.Single(await directory.SearchAsync("esi")));
        var op = Assert.Single(await till.Get<IOutboxReader>().ListAsync(null, 10)).Operation;
        Assert.Equal(OperationTypes.CustomerCreateV1, op.Type);
        // The queued payload carries the customer's client id, and the directory maps that id back
        // to the pending operation's id.
        Assert.Equal(customer.Ref.ClientId, SyncJson.Deserialize<CustomerCreateV1>(op.PayloadJson!).ClientId);
        Assert.Equal(op.OpId, await directory.GetPendingCreateOpIdAsync(customer.Ref.ClientId!.Value));
    }

    /// <summary>
    /// The rows are a blank name, an email without an at sign, an over-long phone, and a cashier
    /// without the customer permission. Each must leave both the till's customers and the outbox
    /// empty.
    /// </summary>
    [Theory]
    [InlineData("  ", null, null, "validation_failed", "Name")]
    [InlineData("Esi", "esi.example.com", null, "validation_failed", "Email")]
    [InlineData("Esi", null, "0201234567 0201234567 0201234567 0201234567 0201234567 0201234567", "validation_failed", "Phone")]
    [InlineData("Esi", null, null, "forbidden", null)]  // the cashier lacks CustomerInfo
    public async Task Creating_a_customer_is_refused_and_stores_nothing(string name, string? email, string? phone, string code, string? field)
    {
        // Only the forbidden row signs in as a different cashier; the other rows use the default
        // enrolled cashier.
        await using var till = code == "forbidden" ? await EnrolledAsync("brian@harbour.test", "Brian#123") : await EnrolledAsync();

        var result = await till.Get<ICreateCustomer>().ExecuteAsync(new NewCustomer(name, Phone: phone, Email: email));

        Assert.Equal(code, result.Error?.Code);
        // Validation errors name the offending field as a key in Fields.
        if (field is not null) Assert.True(result.Error!.Fields!.ContainsKey(field));
        Assert.Empty(await till.Get<ICustomerDirectory>().ListCreatedOnThisTillAsync());
        Assert.Empty(await till.Get<IOutboxReader>().ListAsync(null, 10));
    }

    [Fact]
    public async Task Result_handler_records_the_reason_on_reject_and_search_leaves_the_customer_out()
    {
        await using var till = await EnrolledAsync();
        till.Server!.Offline = true;
        var refused = (await till.Get<ICreateCustomer>().ExecuteAsync(new NewCustomer("Kojo Antwi"))).Value;
        var op = Assert.Single(await till.Get<IOutboxReader>().ListAsync(null, 10)).Operation;
        // The handler is picked from all registered result handlers by its operation type.
        var handler = till.Services.GetServices<IOutboxResultHandler>().Single(h => h.OperationType == OperationTypes.CustomerCreateV1);

        // OnRejectedAsync takes a write scope, so it is called inside WriteAsync; the returned
        // true is only the lambda's result.
        await till.Get<ILocalDatabase>().WriteAsync(async scope =>
        {
            await handler.OnRejectedAsync(op, new OperationResult
            {
                OpId = op.OpId, Status = OperationStatus.Rejected, Code = "invalid_payload", Message = "Name already taken",
            }, scope, default);
            return true;
        });

        var directory = till.Get<ICustomerDirectory>();
        var rejected = await directory.GetAsync(refused.Ref);
        // The server's message is kept as the rejection message, and a rejected customer no longer
        // appears in search.
        Assert.Equal((CustomerSyncState.Rejected, "Name already taken"), (rejected?.SyncState, rejected?.RejectionMessage));
        Assert.Empty(await directory.SearchAsync("Kojo"));
    }
}
