using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Catalog.Application;
using Zenmerix.Desktop.Modules.Pos.Application;
using Zenmerix.Desktop.Modules.Pos.Domain;
using Zenmerix.Desktop.Tests.Identity;
using Zenmerix.Desktop.Tests.TestSupport;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Payloads;

namespace Zenmerix.Desktop.Tests.Pos;

/// <summary>Selling, holding, sales history and sale results through the POS module's services on the joined till.</summary>
public sealed class PosTests
{
    /// <summary>
    /// A fixed UTC instant, used both as the items' timestamp and as the clock the sales-history
    /// test shifts to.
    /// </summary>
    private static readonly DateTime Noon = new(2025, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    // 10.00 at 14 % VAT (cost 6.00), and 2.50 without VAT; Tea has the id of the server's Milk 1L.
    private static readonly CatalogItem Tea = Item(1, "Tea", 10m, 6m, 14m);
    private static readonly CatalogItem Bun = Item(2, "Bun", 2.5m, 1m, 0m);

    /// <summary>
    /// Builds a catalog item whose code is "C" followed by the id; the price, cost and VAT come
    /// from the arguments.
    /// </summary>
    private static CatalogItem Item(long id, string name, decimal price, decimal cost, decimal vat) =>
        new(id, name, $"C{id}", null, null, null, null, price, cost, vat, false, 100, null, true, Noon);

    /// <summary>A till enrolled as T01 with Amina signed in; the server then goes away, so sales stay on the till.</summary>
    private static async Task<TillHost> OfflineTillAsync(TimeProvider? time = null)
    {
        // When a clock is given, it is registered as the till's TimeProvider before the host
        // starts.
        var till = await TillHost.EnrolledAsync(configure: time is null ? null : s => s.AddSingleton(time));
        till.Server!.Offline = true;
        return till;
    }

    /// <summary>
    /// Each call resolves the terminal from a new scope, so the returned terminal should be kept
    /// and reused for the whole test.
    /// </summary>
    private static PosTerminal Terminal(TillHost till) =>
        till.Services.CreateScope().ServiceProvider.GetRequiredService<PosTerminal>();

    /// <summary>
    /// Adds each item once, then checks out with one cash tender. It fails the test with the error
    /// code if the sale is refused.
    /// </summary>
    private static async Task<CheckoutResult> SellAsync(PosTerminal terminal, decimal cash, params CatalogItem[] items)
    {
        foreach (var item in items) Assert.True((await terminal.AddAsync(item)).IsSuccess);
        var sold = await terminal.CheckoutAsync([TenderInput.Cash(cash)], payRemainderOnCredit: false, confirmOversell: false);
        Assert.True(sold.IsSuccess, sold.IsSuccess ? null : sold.Error.Code);
        return sold.Value;
    }

    [Fact]
    public async Task Cash_checkout_stores_the_sale_numbers_the_receipt_and_queues_one_sale()
    {
        await using var host = await OfflineTillAsync();
        var terminal = Terminal(host);
        // The expected header totals are computed with SaleMath from one Tea line and a Bun line
        // at quantity 2.
        var expected = SaleMath.Header([SaleMath.Line(1, 10m, 14m, 0m), SaleMath.Line(2, 2.5m, 0m, 0m)]);
        await terminal.AddAsync(Tea);
        await terminal.AddAsync(Bun, 2);

        // The cart already holds Tea and 2 Buns: 11.40 plus 5.00 gives 16.40. Paying 20 with cash
        // leaves 3.60 change.
        var first = await SellAsync(terminal, 20m);
        // The queue is read between the two sales, so it holds only the first sale.
        var queued = await host.Get<IOutboxReader>().ListAsync(null, 10);
        // One Bun costs 2.50 and is paid with 10 cash; this sale should take the next receipt
        // number.
        var second = await SellAsync(terminal, 10m, Bun);

        Assert.True(terminal.Cart.IsEmpty);
        // Receipt numbers are the device code followed by a six-digit sequence, and they increase
        // from one sale to the next.
        Assert.Equal(("T01-000001", "T01-000002"), (first.ReceiptNo, second.ReceiptNo));
        Assert.Equal((16.40m, 16.40m, 3.60m), (first.GrandTotal, first.PaidTotal, first.ChangeDue));
        var op = Assert.Single(queued).Operation;
        var payload = SyncJson.Deserialize<PosSaleV1>(op.PayloadJson!);
        Assert.Equal((OperationTypes.PosSaleV1, first.OperationId, "T01-000001"), (op.Type, op.OpId, payload.ReceiptNo));
        Assert.Equal((expected.SubTotal, expected.VatTotal, expected.GrandTotal, 16.40m, 3.60m),
            (payload.SubTotal, payload.VatTotal, payload.GrandTotal, payload.PaidTotal, payload.ChangeDue));

        var sale = (await host.Get<ISalesHistory>().GetAsync(first.SaleId))!;
        // The sale reads Pending because the server is offline and the operation is still queued.
        Assert.Equal((SaleSyncState.Pending, first.OperationId, 16.40m), (sale.Summary.SyncState, sale.OperationId, sale.Summary.GrandTotal));
        Assert.Equal([("Tea", 1, 11.40m), ("Bun", 2, 5.00m)], sale.Lines.Select(l => (l.ItemName!, l.Quantity, l.LineTotal)));
        var cash = Assert.Single(sale.Tenders);
        Assert.Equal(("Cash", 16.40m, 20m, 3.60m), (cash.Kind, cash.Amount, cash.AmountTendered, cash.ChangeDue));
    }

    [Theory]
    [InlineData(false, "insufficient_payment")] // paying less than is due with cash
    [InlineData(true, "credit_customer_required")] // the rest on credit with no customer to owe it
    public async Task Checkout_short_of_the_total_is_refused_and_stores_nothing(bool onCredit, string code)
    {
        // The server stays online here, so an empty outbox shows the checkout was refused before
        // anything was queued.
        await using var host = await TillHost.EnrolledAsync();
        var terminal = Terminal(host);
        await terminal.AddAsync(Tea);

        // A cash tender of 5 falls short of Tea's 11.40. The onCredit flag chooses whether the
        // rest goes on credit, which fails without a customer.
        var sold = await terminal.CheckoutAsync([TenderInput.Cash(5m)], onCredit, confirmOversell: false);

        Assert.Equal(code, sold.Error.Code);
        // A refused checkout leaves the cart as it was.
        Assert.False(terminal.Cart.IsEmpty);
        Assert.Empty(await host.Get<ISalesHistory>().ListAsync(new SalesQuery()));
        Assert.Empty(await host.Get<IOutboxReader>().ListAsync(null, 10));
    }

    [Theory]
    [InlineData(false, 8.0, "price_override_forbidden")]
    [InlineData(true, 5.99, "below_cost")]
    [InlineData(true, 8.0, null)]
    public async Task Price_override_needs_the_permission_and_stays_at_or_above_cost(bool allowed, double price, string? code)
    {
        // The administrator holds "POS Price Override"; Amina does not.
        await using var host = allowed ? await TillHost.EnrolledAsync("admin@harbour.test", "Admin#123") : await TillHost.EnrolledAsync();
        // Tea's list price is 10 and its cost is 6, so an override to 8 is allowed only for the
        // administrator, and 5.99 is refused as below cost.
        var terminal = Terminal(host);
        var line = (await terminal.AddAsync(Tea)).Value;

        var result = terminal.OverridePrice(line.LineId, (decimal)price);

        Assert.Equal(code, result.IsSuccess ? null : result.Error.Code);
        // A refused override leaves the unit price at 10.
        Assert.Equal(code is null ? 8m : 10m, terminal.Cart.Lines.Single().UnitPrice);
    }

    [Fact]
    public async Task A_held_cart_resumes_with_its_lines()
    {
        await using var host = await TillHost.EnrolledAsync();
        var terminal = Terminal(host);
        await terminal.AddAsync(Tea);
        await terminal.AddAsync(Bun, 3);

        // Holding a cart clears the terminal's current cart.
        Assert.True((await terminal.HoldAsync()).IsSuccess);
        Assert.True(terminal.Cart.IsEmpty);
        var held = Assert.Single(await terminal.ListHeldAsync());
        // One Tea and three Buns make 4 items: 11.40 plus 7.50 gives 18.90.
        Assert.Equal((4, 18.90m, "Amina Cashier"), (held.ItemCount, held.GrandTotal, held.CashierName));

        // Resuming restores the lines at their original prices, and the cart leaves the held list.
        Assert.True((await terminal.ResumeAsync(held.Id)).IsSuccess);
        Assert.Equal([("Tea", 1, 10m), ("Bun", 3, 2.5m)], terminal.Cart.Lines.Select(l => (l.Item.Name, l.Quantity, l.UnitPrice)));
        Assert.Empty(await terminal.ListHeldAsync());
    }

    [Fact]
    public async Task Sales_history_lists_the_days_sales_with_their_totals()
    {
        // The offset makes the shifted clock read Noon, so the first sale falls on 10 March.
        var time = new ShiftedClock { Offset = Noon - DateTime.UtcNow };
        await using var host = await OfflineTillAsync(time);
        var terminal = Terminal(host);
        await SellAsync(terminal, 20m, Tea);
        // Moving the clock one day ahead puts the next two sales on 11 March.
        time.Offset += TimeSpan.FromDays(1);
        // Tea plus Bun is 11.40 plus 2.50, which gives 13.90.
        var a = await SellAsync(terminal, 20m, Tea, Bun);
        var b = await SellAsync(terminal, 5m, Bun);
        var history = host.Get<ISalesHistory>();
        var day = Noon.Date.AddDays(1);

        // The range runs from the start of 11 March to the start of 12 March, which excludes the
        // first sale made on 10 March.
        var sales = await history.ListAsync(new SalesQuery(day, day.AddDays(1)));
        var summary = await history.GetSummaryAsync(day, day.AddDays(1));

        // The list is newest first, so the Bun-only sale b comes before sale a.
        Assert.Equal([(b.ReceiptNo, 2.50m, "Cash"), (a.ReceiptNo, 13.90m, "Cash")],
            sales.Select(s => (s.ReceiptNo!, s.GrandTotal, s.TenderSummary!)));
        // The day's total is 13.90 plus 2.50, which gives 16.40. Both sales are Pending because
        // the server is offline.
        Assert.Equal(new SalesDaySummary(SaleCount: 2, GrandTotal: 16.40m, PendingCount: 2, RejectedCount: 0, WarningCount: 0), summary);
    }

    [Fact]
    public async Task A_sale_the_server_books_with_a_warning_reads_synced_with_warnings()
    {
        // The server stays online so the push reaches it.
        await using var till = await TillHost.EnrolledAsync();
        var sold = await SellAsync(Terminal(till), 20m, Tea);

        Assert.True(await till.Get<ISyncCoordinator>().SyncNowAsync());

        var sale = (await till.Get<ISalesHistory>().GetAsync(sold.SaleId))!;
        // The server books the sale with an invoice number, and the warning turns the state into
        // SyncedWithWarnings.
        Assert.Equal((SaleSyncState.SyncedWithWarnings, "INV-000001"), (sale.Summary.SyncState, sale.Summary.InvoiceNo));
        // Tea carries id 1, which the server holds as Milk 1L at a different price, so the server
        // warns that the price differs from its list.
        Assert.Equal(WarningCodes.PriceDiffersFromList, Assert.Single(sale.Warnings).Code);
    }
}
