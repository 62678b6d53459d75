/*
 * Checks the signed-in, unlocked cashier, till permission, device enrolment and a non-empty cart,
 * then resolves the optional customer and settles tenders against the cart's grand total. A stock
 * shortfall stops checkout unless the request confirms the oversell. The wire payload and the
 * local sale row are built in memory first. Only the receipt number, sequence, outbox op id and
 * timestamp are stamped inside the database write, after which a sync is requested.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Core.Ids;
using Zenmerix.Desktop.Core.Receipts;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.Modules.Pos.Domain;
using Zenmerix.Desktop.Modules.Pos.Persistence;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Entities;
using Zenmerix.Sync.Contracts.Payloads;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// Spins a cart into one immutable sale, atomically: checkout-sequenced receipt number,
/// the stamped sale row, its lines and tenders, and the <c>pos.sale.v1</c> outbox op — all
/// in one transaction. The sale depends on a still-pending quick-created customer (the
/// DependsOn chain), and a credit remainder books nothing until the backend books it:
/// there is no local projection of the receivable, by design.
/// </summary>
internal sealed class CheckoutUseCase : ICheckoutService
{
    /// <summary>The wire cap on a sale note.</summary>
    public const int NoteMax = 500;

    /// <summary>
    /// Each collaborator is assigned once in the constructor, and no per-checkout state is kept in
    /// fields, so everything a single checkout needs lives in locals of ExecuteAsync.
    /// </summary>
    private readonly ILocalDatabase _db;
    private readonly ICurrentSession _session;
    private readonly IDeviceContext _device;
    private readonly ICustomerDirectory _customers;
    private readonly IPosContextProvider _context;
    private readonly IStockService _stock;
    private readonly ISyncCoordinator _sync;

    public CheckoutUseCase(
        ILocalDatabase db,
        ICurrentSession session,
        IDeviceContext device,
        ICustomerDirectory customers,
        IPosContextProvider context,
        IStockService stock,
        ISyncCoordinator sync)
    {
        _db = db;
        _session = session;
        _device = device;
        _customers = customers;
        _context = context;
        _stock = stock;
        _sync = sync;
    }

    public async Task<Result<CheckoutResult>> ExecuteAsync(
        CheckoutRequest request, CancellationToken ct = default)
    {
        // A null request throws, while every other rejection below comes back as a failed Result
        // carrying a code and a user-facing message.
        ArgumentNullException.ThrowIfNull(request);

        var cashier = _session.Current;
        // A locked session is treated like no session at all: both fail as not_signed_in before
        // the permission check runs.
        if (cashier is null || _session.IsLocked)
            return Fail("not_signed_in", "Sign in to sell.");
        if (!cashier.Has("Item Cart"))
            return Fail("forbidden", "You don't have permission to use the till.");

        // Read once and reused inside the transaction to format the receipt number, so a blank or
        // whitespace code is refused here as not enrolled.
        var deviceCode = _device.DeviceCode;
        if (!_device.IsEnrolled || string.IsNullOrWhiteSpace(deviceCode))
            return Fail("device_not_enrolled", "This till isn't registered yet.");

        var cart = request.Cart;
        if (cart.IsEmpty)
            return Fail("empty_cart", "Add at least one item.");

        // The context supplies the configured walk-in customer, the credit-sales switch and the
        // currency id used below.
        var context = await _context.GetAsync(ct);

        // --- The customer: the walk-in fallback needs no data ------------------------
        CustomerSummary? customer = null;
        // With no customer reference, customer stays null and the sale is treated as walk-in.
        if (request.Customer is { } reference)
        {
            customer = await _customers.GetAsync(reference, ct);
            if (customer is null)
                return Fail("customer_unavailable", "That customer isn't on this till any more. Choose another.");
            // Only a Rejected customer is refused here. A customer still waiting to upload passes
            // and is handled by the dependency lookup further down.
            if (customer.SyncState == CustomerSyncState.Rejected)
                return Fail("customer_unavailable", "The server refused this customer. Choose another or sell to walk-in.");
        }

        // Walk-in covers three cases: no customer, a customer flagged IsWalkIn, or one whose Ref
        // equals the context's walk-in Ref. Choosing the till's configured walk-in from the
        // directory therefore still counts as walk-in.
        var isWalkIn = customer is null
            || customer.IsWalkIn
            || (context.WalkIn is not null && customer.Ref == context.WalkIn.Ref);

        // --- Tenders: the capability matrix runs in THIS process ---------------------
        var credit = customer is null ? null : new CreditCustomer(isWalkIn, customer.CreditAllowed);
        var settled = TenderCalculator.Settle(
            cart.Totals.GrandTotal,
            request.Tenders,
            request.PayRemainderOnCredit,
            context.CreditSalesEnabled,
            credit);

        // The calculator's error is returned unchanged, so its code and message reach the caller
        // as they are.
        if (!settled.IsSuccess)
            return settled.Error;
        var settlement = settled.Value;

        // --- Stock echo: oversell-allowed items check NO limits, so confirmation is
        // a real gate the backend re-checks -------------------------------------------
        var shortfalls = await _stock.CheckAsync(cart, ct);
        // When there are shortfalls and no confirmation, each shortfall becomes a field keyed by
        // the invariant item id, for example "12" mapped to "Milk: 5 requested, 3 on hand". With
        // confirmation the sale goes ahead and is marked OversellConfirmed.
        if (shortfalls.Count > 0 && !request.ConfirmOversell)
        {
            return new Error(
                "oversell_unconfirmed",
                "Some items exceed the stock this till knows about. Confirm to sell anyway.")
            {
                Fields = shortfalls.ToDictionary(
                    s => s.ItemId.ToString(CultureInfo.InvariantCulture),
                    s => $"{s.ItemName}: {s.Requested} requested, {s.Available} on hand"),
            };
        }

        // --- The customer dependency: a quick-created customer still pending
        // upload is referenced by client_id, and the sale waits for its 201 -----------
        Guid? dependsOn = null;
        // The null-forgiving operator holds because a non-walk-in sale always has a customer. A
        // null pending op id leaves the sale with no dependency.
        if (!isWalkIn && customer!.Ref.ClientId is { } clientId)
            dependsOn = await _customers.GetPendingCreateOpIdAsync(clientId, ct);

        // Whitespace-only notes become null. Other notes are trimmed and then cut to NoteMax
        // characters, so a 620-character note keeps its first 500.
        var note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note!.Trim();
        if (note is not null && note.Length > NoteMax)
            note = note[..NoteMax];

        // A walk-in sends a null customer ref even when a walk-in customer was picked, which puts
        // a null customer_id on the wire.
        var payload = BuildPayload(cart, isWalkIn ? null : customer!.Ref, settlement, cart.Totals, note);
        // The row records OversellConfirmed only when shortfalls actually existed, not merely
        // because the request set the flag.
        var sale = BuildSale(payload, cashier, customer, isWalkIn, context.CurrencyId, settlement,
            oversellConfirmed: shortfalls.Count > 0);

        var result = await _db.WriteAsync(async scope =>
        {
            // Inside the transaction: receipt numbers stay contiguous under fast repeated
            // taps, with no in-memory counter to double-issue from.
            var seq = await scope.NextCounterAsync("pos.receipt_no", ct);
            // The sequence comes from the same scope that writes the sale and the outbox op, so
            // the number and the rows go through one write.
            var receiptNo = ReceiptNumber.Format(deviceCode, seq);

            // Stamp the one receipt number.
            payload.ReceiptNo = receiptNo;

            // The dependency is passed as a one-element array of the pending customer op id, or as
            // null when there is none.
            var opId = await scope.Outbox.EnqueueAsync(
                "pos.sale.v1", payload,
                dependsOn is null ? null : new[] { dependsOn.Value },
                ct);

            // The row takes the same receipt number, sequence and op id as the payload, plus the
            // scope's clock as the sale time.
            sale.ReceiptNo = receiptNo;
            sale.ReceiptSeq = seq;
            sale.OpId = opId;
            sale.OccurredAtUtc = scope.UtcNow;
            scope.Db.Set<LocalSale>().Add(sale);

            // The amounts come from the row, which copied them from the payload and the
            // settlement.
            return new CheckoutResult(
                sale.SaleId, receiptNo, opId,
                sale.GrandTotal, sale.PaidTotal, sale.ChangeDue, sale.CreditAmount);
        }, ct);

        // The sync request is made after the write has returned, and the write's result is passed
        // back to the caller as it is.
        _sync.RequestSync();
        return result;
    }

    /// <summary>The wire payload, minted fully-formed with its immortal ids.</summary>
    private static PosSaleV1 BuildPayload(
        Cart cart, CustomerRef? customer, TenderSettlement settlement, SaleMath.Totals totals, string? note)
    {
        // Sale, line and tender ids are generated once here and reused by the local row. ReceiptNo
        // stays unset until the transaction stamps it, and currency, FX rate and sales rep go out
        // as null.
        return new PosSaleV1
        {
            SaleId = Uuid7.NewGuid(),
            // null customer_id = walk-in on the wire.
            Customer = customer?.ToEntityRef(),
            CurrencyId = null,
            FxRateToBase = null,
            SalesRepUserId = null,
            Lines = cart.Lines.Select(l => new PosSaleLineV1
            {
                LineId = Uuid7.NewGuid(),
                ItemId = l.Item.ItemId,
                ItemName = l.Item.Name,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                ListUnitPrice = l.ListUnitPrice,
                VatPercent = l.Item.VatPercent,
                DiscountPercent = l.DiscountPercent,
                LineTotal = l.Amounts.Total,
            }).ToList(),
            Tenders = settlement.Tenders.Select(t => new PosTenderV1
            {
                TenderId = Uuid7.NewGuid(),
                Kind = t.Kind,
                PaymentTypeId = t.PaymentTypeId,
                ModeOfPayment = t.ModeOfPayment,
                Amount = t.Amount,
                AmountTendered = t.AmountTendered,
                ChangeDue = t.ChangeDue,
                Reference = t.Reference,
            }).ToList(),
            SubTotal = totals.SubTotal,
            DiscountTotal = totals.DiscountTotal,
            VatTotal = totals.VatTotal,
            GrandTotal = totals.GrandTotal,
            PaidTotal = settlement.PaidTotal,
            ChangeDue = settlement.ChangeDue,
            Note = note,
        };
    }

    /// <summary>The stamped mirror row, copied from the payload so the two cannot drift.</summary>
    private static LocalSale BuildSale(
        PosSaleV1 payload, CashierSession cashier, CustomerSummary? customer, bool isWalkIn,
        long? currencyId, TenderSettlement settlement, bool oversellConfirmed)
    {
        // Totals are copied from the payload, while CreditAmount comes from the settlement because
        // the payload has no credit field. Every new row starts as Pending.
        var sale = new LocalSale
        {
            SaleId = payload.SaleId,
            CashierUserId = cashier.UserId,
            CashierName = cashier.DisplayName,
            CustomerServerId = isWalkIn ? null : customer!.Ref.ServerId,
            CustomerClientId = isWalkIn ? null : customer!.Ref.ClientId,
            CustomerName = isWalkIn ? null : customer!.DisplayName,
            CurrencyId = currencyId,
            SubTotal = payload.SubTotal,
            DiscountTotal = payload.DiscountTotal,
            VatTotal = payload.VatTotal,
            GrandTotal = payload.GrandTotal,
            PaidTotal = payload.PaidTotal,
            ChangeDue = payload.ChangeDue,
            CreditAmount = settlement.CreditAmount,
            Note = payload.Note,
            OversellConfirmed = oversellConfirmed,
            SyncState = SaleSyncState.Pending,
        };

        // Position records each line's zero-based order in the payload list.
        var position = 0;
        foreach (var l in payload.Lines)
        {
            // The payload line carries only LineTotal, so per-line discount and VAT are recomputed
            // from the stored quantity, price and percentages. LineTotal itself is copied rather
            // than recomputed.
            var amounts = SaleMath.Line(l.Quantity, l.UnitPrice, l.VatPercent, l.DiscountPercent);
            sale.Lines.Add(new LocalSaleLine
            {
                LineId = l.LineId,
                SaleId = payload.SaleId,
                Position = position++,
                ItemId = l.ItemId,
                ItemName = l.ItemName,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                ListUnitPrice = l.ListUnitPrice,
                VatPercent = l.VatPercent,
                DiscountPercent = l.DiscountPercent,
                Discount = amounts.Discount,
                Vat = amounts.Vat,
                LineTotal = l.LineTotal,
            });
        }

        // Tender positions restart at zero, independent of the line positions.
        position = 0;
        foreach (var t in payload.Tenders)
        {
            sale.Tenders.Add(new LocalSaleTender
            {
                TenderId = t.TenderId,
                SaleId = payload.SaleId,
                Position = position++,
                Kind = t.Kind,
                PaymentTypeId = t.PaymentTypeId,
                ModeOfPayment = t.ModeOfPayment,
                Amount = t.Amount,
                AmountTendered = t.AmountTendered,
                ChangeDue = t.ChangeDue,
                Reference = t.Reference,
            });
        }

        return sale;
    }

    /// <summary>
    /// Wraps a code and message in a failed Result for the guard checks in ExecuteAsync.
    /// </summary>
    private static Result<CheckoutResult> Fail(string code, string message) =>
        Result<CheckoutResult>.Fail(code, message);
}
