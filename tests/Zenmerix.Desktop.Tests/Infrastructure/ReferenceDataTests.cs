/*
 * Checks how reference-data handlers apply pulled changes, using ApplyAsync and PruneAsync on the
 * host. Changes are applied under a numbered generation, and pruning with a generation removes
 * rows that were not touched in it. Lookups go through IReferenceData.
 */
using Zenmerix.Desktop.Application.ReferenceData;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Entities;
using static Zenmerix.Desktop.Tests.TestSupport.TillHost;

namespace Zenmerix.Desktop.Tests.Infrastructure;

public sealed class ReferenceDataTests
{
    /// <summary>
    /// Builds an upsert of a payment type whose change id and DTO id are the same number.
    /// </summary>
    private static EntityChange Pay(long id, string name) => Upsert(SyncEntities.PaymentType, id, new PaymentTypeSyncDto { Id = id, Name = name });

    [Fact]
    public async Task Reference_handlers_apply_upserts_and_deletes_and_prune_what_a_complete_snapshot_left_out()
    {
        await using var host = await StartAsync();

        // Generation 1: three payment types (and one change with a bad id, skipped) and the company.
        await host.ApplyAsync(SyncEntities.PaymentType, 1, Pay(1, "Cash"), Pay(2, "Card"), Pay(3, "Voucher"),
            Upsert(SyncEntities.PaymentType, "x", new PaymentTypeSyncDto { Id = 9, Name = "Bad" }));
        await host.ApplyAsync(SyncEntities.Company, 1, Upsert(SyncEntities.Company, 7, new CompanySyncDto { Name = "Shop" }));

        // Generation 2, a complete snapshot: 1 renamed, 2 deleted, 3 not sent, 4 new, the company not sent.
        await host.ApplyAsync(SyncEntities.PaymentType, 2, Pay(1, "Cash EUR"), Delete(SyncEntities.PaymentType, 2), Pay(4, "Transfer"));
        var reference = host.Get<IReferenceData>();
        var beforePrune = (await reference.GetPaymentTypesAsync()).Select(p => $"{p.Id}:{p.Name}").ToList();
        // These values are read before pruning, so they show that payment type 3 and the company
        // survive until the prune runs.
        var companyBeforePrune = (await reference.GetCompanyAsync())?.Name;

        // After a complete generation-2 snapshot, pruning drops what generation 2 never touched:
        // payment type 3, and the company, which was last written in generation 1.
        await host.PruneAsync(2);

        Assert.Equal(["1:Cash EUR", "3:Voucher", "4:Transfer"], beforePrune);
        Assert.Equal("Shop", companyBeforePrune);
        Assert.Equal(["1:Cash EUR", "4:Transfer"], (await reference.GetPaymentTypesAsync()).Select(p => $"{p.Id}:{p.Name}"));
        // The company was not sent in generation 2, so pruning removes it.
        Assert.Null(await reference.GetCompanyAsync());
    }
}
