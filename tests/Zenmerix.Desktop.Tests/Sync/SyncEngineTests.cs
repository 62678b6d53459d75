using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Identity;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Infrastructure.Agent;
using Zenmerix.Desktop.Modules.Catalog.Application;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.Modules.Pos.Application;
using Zenmerix.Desktop.Modules.Pos.Domain;
using Zenmerix.Desktop.Tests.Identity;
using Zenmerix.Desktop.Tests.TestSupport;
using Zenmerix.Sync.Contracts;
using Zenmerix.Server;

namespace Zenmerix.Desktop.Tests.Sync;

/// <summary>The sync engine through the joined till, against the stand-in server in process.</summary>
public sealed class SyncEngineTests
{
    /// <summary>
    /// Id 1 is the server's Milk 1L, so sales of this item are accepted by the server.
    /// </summary>
    internal static readonly CartItem Milk = new(1, "Milk 1L", "MILK1", 1.20m, 0.85m, 16m, false);

    [Fact]
    public async Task Sale_made_while_the_server_is_gone_waits_then_is_acknowledged_with_its_invoice()
    {
        await using var server = new StandInServer();
        await using var till = await EnrolledTillAsync(server);
        var sync = till.Get<ISyncCoordinator>();

        server.Offline = true;
        var before = DateTime.UtcNow;
        // Two Milk are sold while the server is offline; the sale succeeds locally and is queued.
        var sale = await SellAsync(till, Milk, 2);
        // A failed sync returns false and leaves one pending operation.
        Assert.False(await sync.SyncNowAsync());
        var offline = sync.Status;
        Assert.Equal((ConnectivityState.ServerUnreachable, 1), (offline.Connectivity, offline.PendingOperations));
        // OfflineSinceUtc is set at the first failed contact, between the start of the sale and
        // now.
        Assert.InRange(offline.OfflineSinceUtc!.Value, before, DateTime.UtcNow);

        server.Offline = false;
        Assert.True(await sync.SyncNowAsync());
        var online = sync.Status;
        // A successful push clears the pending count and the offline-since time.
        Assert.Equal((ConnectivityState.Online, 0, (DateTime?)null), (online.Connectivity, online.PendingOperations, online.OfflineSinceUtc));
        Assert.NotNull(online.LastSuccessfulPushUtc);

        var state = server.Services.GetRequiredService<ServerState>();
        // Exactly one invoice is held under "1" on the server, and its number is copied into the
        // till's sale summary.
        var invoice = Assert.Single(state.Invoices("1"));
        var summary = (await till.Get<ISalesHistory>().GetAsync(sale.SaleId)).Summary;
        Assert.Equal((SaleSyncState.Synced, invoice.InvoiceNo), (summary.SyncState, summary.InvoiceNo));
    }

    [Fact]
    public async Task Sale_of_an_item_the_server_does_not_know_is_rejected_and_never_retried()
    {
        await using var server = new StandInServer();
        await using var till = await EnrolledTillAsync(server);
        var sync = till.Get<ISyncCoordinator>();

        // Item 999 does not exist on the server, so the push is rejected with UnknownItem.
        var sale = await SellAsync(till, new CartItem(999, "Unlisted", "X", 5m, 1m, 0m, false));
        Assert.True(await sync.SyncNowAsync());
        // A second sync must not resend the rejected operation, which is why Attempts stays at 1.
        Assert.True(await sync.SyncNowAsync());

        Assert.Equal((0, 1), (sync.Status.PendingOperations, sync.Status.RejectedOperations));
        var entry = Assert.Single(await till.Get<IOutboxReader>().ListAsync(OutboxState.Rejected, 100));
        Assert.Equal((1, RejectCodes.UnknownItem), (entry.Operation.Attempts, entry.ResultCode));
        var detail = await till.Get<ISalesHistory>().GetAsync(sale.SaleId);
        Assert.Equal((SaleSyncState.Rejected, RejectCodes.UnknownItem), (detail.Summary.SyncState, detail.RejectionCode));
    }

    [Fact]
    public async Task Customer_created_offline_gets_its_server_id_and_a_later_sale_for_it_is_accepted()
    {
        await using var server = new StandInServer();
        await using var till = await EnrolledTillAsync(server);
        var sync = till.Get<ISyncCoordinator>();

        server.Offline = true;
        // The customer is created while the server is offline, so at first it exists only on the
        // till.
        var created = await till.Get<ICreateCustomer>().ExecuteAsync(new NewCustomer("Grace Offline", Phone: "+1 555 0199"));
        Assert.True(created.IsSuccess, created.Error?.Message);
        server.Offline = false;
        Assert.True(await sync.SyncNowAsync());

        var customer = await till.Get<ICustomerDirectory>().GetAsync(created.Value.Ref);
        // A long ServerId after the sync shows that the push gave the local customer its server
        // id.
        var serverId = Assert.IsType<long>(customer?.Ref.ServerId);
        var sale = await SellAsync(till, Milk, customer: customer!.Ref);
        Assert.True(await sync.SyncNowAsync());

        Assert.Equal(SaleSyncState.Synced, (await till.Get<ISalesHistory>().GetAsync(sale.SaleId)).Summary.SyncState);
        // The server's invoice refers to the customer by the id the server assigned.
        Assert.Equal(serverId, Assert.Single(server.Services.GetRequiredService<ServerState>().Invoices("1")).CustomerId);
    }

    [Fact]
    public async Task First_pull_fills_the_item_search_and_the_next_pull_brings_only_the_change()
    {
        // PulledItems is registered as an extra item handler, so it sees every item change each
        // pull delivers.
        var pulled = new PulledItems();
        await using var server = new StandInServer();
        await using var till = await EnrolledTillAsync(server, s => s.AddSingleton<ISyncEntityHandler>(pulled));
        var catalog = till.Get<ICatalog>();
        Assert.Equal("Milk 1L", Assert.Single(await catalog.SearchAsync(new CatalogSearch("Milk"))).Name);
        // The first pull, made during enrollment, delivered eight item changes.
        Assert.Equal(8, pulled.Take().Count);

        // Renaming item 3 on the server gives the next pull exactly one change.
        server.Services.GetRequiredService<ServerState>().UpdateItem("1", 3, i => i.Name = "Free-range Eggs (12)");
        Assert.True(await till.Get<ISyncCoordinator>().SyncNowAsync(), till.Get<ISyncCoordinator>().Status.LastError);

        Assert.Equal("3", Assert.Single(pulled.Take()).Id);
        Assert.Equal(3, Assert.Single(await catalog.SearchAsync(new CatalogSearch("Free-range"))).Id);
    }

    [Fact]
    public async Task Heartbeat_reports_the_closed_offline_interval_and_ended_session_and_deletes_them()
    {
        await using var server = new StandInServer();
        // This till is not disposed at the end of the test, because it is stopped and its root
        // reused below.
        var first = await EnrolledTillAsync(server);
        var monitor = first.Get<IConnectivityMonitor>();
        server.Offline = true;
        // Going unreachable and then online again opens and then closes an offline interval.
        Assert.Equal(ConnectivityState.ServerUnreachable, await monitor.ProbeNowAsync());
        server.Offline = false;
        Assert.Equal(ConnectivityState.Online, await monitor.ProbeNowAsync());
        await first.StopAsync();

        await using var till = await TillHost.StartAsync(first.Root, server);
        var db = till.Get<ILocalDatabase>();
        // The closed interval was persisted and survives the restart.
        Assert.NotEmpty(await db.ReadAsync(d => d.Set<ConnectivityIntervalRow>().Where(i => i.OfflineToUtc != null).ToListAsync()));
        Assert.True(await till.Get<HeartbeatService>().BeatAsync());

        // The heartbeat reports the interval and then deletes it.
        Assert.Empty(await db.ReadAsync(d => d.Set<ConnectivityIntervalRow>().ToListAsync()));
        // Only the current session row remains. It has not ended and is now marked as reported.
        var running = Assert.Single(await db.ReadAsync(d => d.Set<AppSessionRow>().ToListAsync()));
        Assert.Null(running.EndedAtUtc);
        Assert.NotNull(running.ReportedAtUtc);
    }

    [Fact]
    public async Task Business_paused_by_the_company_pauses_sync_and_sign_in_until_it_is_resumed()
    {
        await using var server = new StandInServer();
        await using var till = await EnrolledTillAsync(server);
        var admin = server.CreateClient();
        var heartbeat = till.Get<HeartbeatService>();
        var sync = till.Get<ISyncCoordinator>();

        (await admin.PostAsync("admin/tenants/1/desktop/pause", null)).EnsureSuccessStatusCode();
        // The heartbeat picks up the pause and moves the device to ModuleDisabled.
        Assert.True(await heartbeat.BeatAsync());
        Assert.Equal(DeviceLifecycleState.ModuleDisabled, till.Get<IDeviceStatus>().State);
        var sale = await SellAsync(till, Milk);
        // While paused, a sale still succeeds locally, but sync returns false and the sale stays
        // pending.
        Assert.False(await sync.SyncNowAsync());
        Assert.Equal(1, sync.Status.PendingOperations);
        var signIn = await till.Get<IAuthService>().SignInWithPasswordAsync("brian@harbour.test", "Brian#123");
        // Sign-in is refused with module_disabled while the business is paused.
        Assert.Equal("module_disabled", signIn.Error?.Code);

        (await admin.PostAsync("admin/tenants/1/desktop/resume", null)).EnsureSuccessStatusCode();
        // After the resume, the heartbeat returns the device to Active and the held sale syncs.
        Assert.True(await heartbeat.BeatAsync());
        Assert.Equal(DeviceLifecycleState.Active, till.Get<IDeviceStatus>().State);
        Assert.True(await sync.SyncNowAsync());
        Assert.Equal(SaleSyncState.Synced, (await till.Get<ISalesHistory>().GetAsync(sale.SaleId)).Summary.SyncState);
    }

    /// <summary>A till enrolled with the stand-in server, a cashier signed in and the first pull done.</summary>
    private static async Task<TillHost> EnrolledTillAsync(StandInServer server, Action<IServiceCollection>? configure = null)
    {
        var till = await TillHost.StartAsync(server: server, configure: configure);
        await TillScreens.EnrollAndSignInAsync(till);
        return till;
    }

    internal static async Task<CheckoutResult> SellAsync(TillHost till, CartItem item, int quantity = 1, CustomerRef? customer = null)
    {
        // The cart is built directly rather than through a terminal. The tender equals the grand
        // total, and the oversell is confirmed ahead of time.
        var cart = new Cart();
        Assert.True(cart.Add(item, quantity).IsSuccess);
        var sold = await till.Get<ICheckoutService>().ExecuteAsync(
            new CheckoutRequest(cart, customer, [TenderInput.Cash(cart.Totals.GrandTotal)], false, ConfirmOversell: true));
        Assert.True(sold.IsSuccess, sold.Error?.Message);
        return sold.Value;
    }

    /// <summary>Records the item changes each pull hands to the handlers.</summary>
    private sealed class PulledItems : ISyncEntityHandler
    {
        /// <summary>
        /// Access is locked because ApplyAsync and Take may be called from different threads.
        /// </summary>
        private readonly List<EntityChange> _changes = [];

        public string Entity => SyncEntities.Item;

        public Task ApplyAsync(IReadOnlyList<EntityChange> changes, long generation, IWriteScope scope, CancellationToken ct)
        {
            lock (_changes) _changes.AddRange(changes);
            return Task.CompletedTask;
        }

        public Task PruneAsync(long generation, IWriteScope scope, CancellationToken ct) => Task.CompletedTask;

        /// <summary>
        /// Returns the changes recorded since the last call and clears them, so each pull can be
        /// checked on its own.
        /// </summary>
        public List<EntityChange> Take()
        {
            lock (_changes)
            {
                var taken = _changes.ToList();
                _changes.Clear();
                return taken;
            }
        }
    }
}
