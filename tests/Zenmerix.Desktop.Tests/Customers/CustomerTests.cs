using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Entities;
using Zenmerix.Sync.Contracts.Payloads;
using Zenmerix.Desktop.Tests.TestSupport;
using static Zenmerix.Desktop.Tests.TestSupport.LocalDbHost;

namespace Zenmerix.Desktop.Tests.Customers;

public sealed class CustomerTests
{
    private static EntityChange Customer(long id, string name, string? phone = null, bool walkIn = false) =>
        Upsert(SyncEntities.Customer, id, new CustomerSyncDto { Id = id, Name = name, Phone = phone, IsWalkIn = walkIn });

    private static async Task<LocalDbHost> SignedInAsync(params string[] permissions)
    {
        var host = await StartAsync();
        await host.EnrollAndSignInAsync(permissions);
        return host;
    }

    [Fact]
    public async Task Customer_handler_applies_deletes_and_prunes_and_search_leaves_out_the_walk_in()
    {
        await using var host = await StartAsync();
        await host.ApplyAsync(SyncEntities.Customer, 1,
            Customer(1, "Ama Mensah"), Customer(2, "Walk-in", walkIn: true), Customer(3, "Kofi Owusu"), Customer(4, "Yaw Darko"));
        // Generation 2, a complete snapshot: 1 changed, 3 deleted, 4 not sent.
        await host.ApplyAsync(SyncEntities.Customer, 2,
            Customer(1, "Ama Mensah", phone: "0244000001"), Customer(2, "Walk-in", walkIn: true), Delete(SyncEntities.Customer, 3));
        await host.PruneAsync(2);

        var directory = host.Get<ICustomerDirectory>();
        var all = await directory.SearchAsync("");
        Assert.Equal("0244000001", Assert.Single(all).Phone);
        Assert.Equal(CustomerRef.Server(1), (await directory.SearchAsync("AMA")).Single().Ref);
        Assert.Equal(CustomerRef.Server(2), (await directory.GetWalkInAsync())?.Ref);
    }

    [Fact]
    public async Task Creating_a_customer_stores_it_and_queues_one_create_operation()
    {
        await using var host = await SignedInAsync("CustomerInfo");

        var created = await host.Get<ICreateCustomer>().ExecuteAsync(new NewCustomer(" Esi Boateng ", Phone: "0201234567", Email: "esi@example.com"));

        Assert.True(created.IsSuccess, created.Error?.Message);
        var customer = created.Value;
        Assert.Equal(("Esi Boateng", CustomerSyncState.Pending, true), (customer.Name, customer.SyncState, customer.IsLocal));
        var directory = host.Get<ICustomerDirectory>();
        Assert.Equal(customer, Assert.Single(await directory.SearchAsync("esi")));
        var op = Assert.Single(await host.Get<IOutboxReader>().ListAsync(null, 10)).Operation;
        Assert.Equal(OperationTypes.CustomerCreateV1, op.Type);
        Assert.Equal(customer.Ref.ClientId, SyncJson.Deserialize<CustomerCreateV1>(op.PayloadJson!).ClientId);
        Assert.Equal(op.OpId, await directory.GetPendingCreateOpIdAsync(customer.Ref.ClientId!.Value));
    }

    [Theory]
    [InlineData("  ", null, null, "validation_failed", "Name")]
    [InlineData("Esi", "esi.example.com", null, "validation_failed", "Email")]
    [InlineData("Esi", null, "0201234567 0201234567 0201234567 0201234567 0201234567 0201234567", "validation_failed", "Phone")]
    [InlineData("Esi", null, null, "forbidden", null)]  // the cashier lacks CustomerInfo
    public async Task Creating_a_customer_is_refused_and_stores_nothing(string name, string? email, string? phone, string code, string? field)
    {
        await using var host = await SignedInAsync(code == "forbidden" ? "Item Cart" : "CustomerInfo");

        var result = await host.Get<ICreateCustomer>().ExecuteAsync(new NewCustomer(name, Phone: phone, Email: email));

        Assert.Equal(code, result.Error?.Code);
        if (field is not null) Assert.True(result.Error!.Fields!.ContainsKey(field));
        Assert.Empty(await host.Get<ICustomerDirectory>().ListCreatedOnThisTillAsync());
        Assert.Empty(await host.Get<IOutboxReader>().ListAsync(null, 10));
    }

    [Fact]
    public async Task Result_handler_records_the_server_id_on_acknowledge_and_the_reason_on_reject()
    {
        await using var host = await SignedInAsync("CustomerInfo");
        var create = host.Get<ICreateCustomer>();
        var accepted = (await create.ExecuteAsync(new NewCustomer("Esi Boateng"))).Value;
        var refused = (await create.ExecuteAsync(new NewCustomer("Kojo Antwi"))).Value;
        var ops = (await host.Get<IOutboxReader>().ListAsync(null, 10)).Select(e => e.Operation).OrderBy(o => o.DeviceSeq).ToList();
        var handler = host.Services.GetServices<IOutboxResultHandler>().Single(h => h.OperationType == OperationTypes.CustomerCreateV1);

        await host.Get<ILocalDatabase>().WriteAsync(async scope =>
        {
            await handler.OnAcknowledgedAsync(ops[0], new OperationResult
            {
                OpId = ops[0].OpId, Status = OperationStatus.Applied, ServerRefs = { ["customerId"] = "501" },
            }, scope, default);
            await handler.OnRejectedAsync(ops[1], new OperationResult
            {
                OpId = ops[1].OpId, Status = OperationStatus.Rejected, Code = "invalid_payload", Message = "Name already taken",
            }, scope, default);
            return true;
        });

        var directory = host.Get<ICustomerDirectory>();
        var synced = await directory.GetAsync(accepted.Ref);
        Assert.Equal((CustomerRef.Server(501), CustomerSyncState.Synced), (synced?.Ref, synced?.SyncState));
        Assert.Null(await directory.GetPendingCreateOpIdAsync(accepted.Ref.ClientId!.Value));
        var rejected = await directory.GetAsync(refused.Ref);
        Assert.Equal((CustomerSyncState.Rejected, "Name already taken"), (rejected?.SyncState, rejected?.RejectionMessage));
        Assert.Equal(["Esi Boateng"], (await directory.SearchAsync("")).Select(c => c.Name));
    }
}
