using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.ReferenceData;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Entities;

using Zenmerix.Desktop.Tests.TestSupport;

namespace Zenmerix.Desktop.Tests.Infrastructure;

public sealed class ReferenceDataTests
{
    private static EntityChange Upsert(string entity, string id, object dto) =>
        new() { Entity = entity, Id = id, Op = ChangeOps.Upsert, DataJson = SyncJson.Serialize(dto) };

    private static EntityChange Delete(string entity, string id) => new() { Entity = entity, Id = id, Op = ChangeOps.Delete };

    private static PaymentTypeSyncDto Pay(long id, string name) => new() { Id = id, Name = name };

    [Fact]
    public async Task Reference_handlers_apply_upserts_and_deletes_and_prune_what_a_complete_snapshot_left_out()
    {
        await using var host = await LocalDbHost.StartAsync();
        var db = host.Get<ILocalDatabase>();
        var handlers = host.Services.GetServices<ISyncEntityHandler>().ToDictionary(h => h.Entity);
        var payments = handlers[SyncEntities.PaymentType];
        var company = handlers[SyncEntities.Company];

        // Generation 1: three payment types (and one change with a bad id, skipped) and the company.
        await db.WriteAsync(async scope =>
        {
            await payments.ApplyAsync([Upsert("paymentType", "1", Pay(1, "Cash")), Upsert("paymentType", "2", Pay(2, "Card")),
                Upsert("paymentType", "3", Pay(3, "Voucher")), Upsert("paymentType", "x", Pay(9, "Bad"))], 1, scope, default);
            await company.ApplyAsync([Upsert("company", "7", new CompanySyncDto { Name = "Shop" })], 1, scope, default);
            return true;
        });

        // Generation 2, a complete snapshot: 1 renamed, 2 deleted, 3 not sent, 4 new, the company not sent.
        await db.WriteAsync(async scope =>
        {
            await payments.ApplyAsync([Upsert("paymentType", "1", Pay(1, "Cash EUR")), Delete("paymentType", "2"),
                Upsert("paymentType", "4", Pay(4, "Transfer"))], 2, scope, default);
            return true;
        });
        var reference = host.Get<IReferenceData>();
        var beforePrune = (await reference.GetPaymentTypesAsync()).Select(p => $"{p.Id}:{p.Name}").ToList();
        var companyBeforePrune = (await reference.GetCompanyAsync())?.Name;

        await db.WriteAsync(async scope =>
        {
            foreach (var handler in handlers.Values) await handler.PruneAsync(2, scope, default);
            return true;
        });

        Assert.Equal(["1:Cash EUR", "3:Voucher", "4:Transfer"], beforePrune);
        Assert.Equal("Shop", companyBeforePrune);
        Assert.Equal(["1:Cash EUR", "4:Transfer"], (await reference.GetPaymentTypesAsync()).Select(p => $"{p.Id}:{p.Name}"));
        Assert.Null(await reference.GetCompanyAsync());
    }
}
