/*
 * Keeps sales on hold as rows in this till's local database. HoldAsync copies a cart's lines,
 * customer reference and note into a JSON snapshot and stores it with summary columns, up to
 * MaxHeld rows. ListAsync returns the summaries, newest first. TakeAsync removes a row and
 * rebuilds the cart and customer reference from its snapshot, so a held sale can be resumed only
 * once. DeleteAsync removes a row and does nothing when it is already gone.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.Modules.Pos.Domain;
using Zenmerix.Desktop.Modules.Pos.Persistence;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>Held carts kept in the local database of this till.</summary>
internal sealed class HeldCartStore : IHeldCarts
{
    public const int MaxHeld = 50;

    private readonly ILocalDatabase _db;
    private readonly ICurrentSession _session;

    public HeldCartStore(ILocalDatabase db, ICurrentSession session)
    {
        _db = db;
        _session = session;
    }

    public async Task<Result<HeldCartSummary>> HoldAsync(
        Cart cart,
        CustomerSummary? customer,
        string? label,
        string? note,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(cart);
        // Rejects empty carts and missing or locked sessions before any database work starts.
        if (cart.IsEmpty) return Result<HeldCartSummary>.Fail("empty_cart", "There's nothing to hold.");

        var cashier = _session.Current;
        if (cashier is null || _session.IsLocked)
            return Result<HeldCartSummary>.Fail("not_signed_in", "Sign in to hold a sale.");

        var snapshot = new HeldCartSnapshot
        {
            CartId = cart.Id,
            CustomerServerId = customer?.Ref.ServerId,
            CustomerClientId = customer?.Ref.ClientId,
            Note = note,
            Lines = cart.Lines.Select(l => new HeldCartSnapshot.HeldLine
            {
                LineId = l.LineId,
                ItemId = l.Item.ItemId,
                Name = l.Item.Name,
                Code = l.Item.Code,
                ListPrice = l.Item.ListPrice,
                CostPrice = l.Item.CostPrice,
                VatPercent = l.Item.VatPercent,
                IsService = l.Item.IsService,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
            }).ToList(),
        };

        // Blank or whitespace labels become null, and others are trimmed; a 120-character label is
        // cut to its first 100.
        var trimmedLabel = string.IsNullOrWhiteSpace(label) ? null : label.Trim();
        if (trimmedLabel is { Length: > 100 }) trimmedLabel = trimmedLabel[..100];

        return await _db.WriteAsync(async scope =>
        {
            var set = scope.Db.Set<HeldCart>();
            // The limit counts every held row on the till, not just this cashier's, and the count
            // runs inside the write scope that adds the row.
            if (await set.CountAsync(ct) >= MaxHeld)
            {
                return Result<HeldCartSummary>.Fail(
                    "cart_full", $"There are already {MaxHeld} held sales. Resume or delete some first.");
            }

            var row = new HeldCart
            {
                Id = Guid.NewGuid(),
                CashierUserId = cashier.UserId,
                CashierName = cashier.DisplayName,
                HeldAtUtc = scope.UtcNow,
                Label = trimmedLabel,
                CustomerName = customer is { IsWalkIn: false } ? customer.DisplayName : null,
                ItemCount = cart.ItemCount,
                GrandTotal = cart.Totals.GrandTotal,
                SnapshotJson = JsonSerializer.Serialize(snapshot),
            };
            set.Add(row);
            return Result<HeldCartSummary>.Ok(ToSummary(row));
        }, ct);
    }

    public Task<IReadOnlyList<HeldCartSummary>> ListAsync(CancellationToken ct = default) =>
        _db.ReadAsync<IReadOnlyList<HeldCartSummary>>(async db =>
            (await db.Set<HeldCart>().OrderByDescending(h => h.HeldAtUtc).ToListAsync(ct))
            .Select(ToSummary).ToList(), ct);

    public Task<Result<ResumedCart>> TakeAsync(Guid heldCartId, CancellationToken ct = default) =>
        _db.WriteAsync(async scope =>
        {
            var set = scope.Db.Set<HeldCart>();
            // Looks the row up by its primary key.
            var row = await set.FindAsync(new object[] { heldCartId }, ct);
            if (row is null)
                return Result<ResumedCart>.Fail("held_cart_not_found", "That held sale is gone (resumed or deleted on this till).");

            // A snapshot that deserializes to null falls back to an empty snapshot, which yields a
            // cart with no lines and a fresh id.
            var snapshot = JsonSerializer.Deserialize<HeldCartSnapshot>(row.SnapshotJson) ?? new HeldCartSnapshot();
            // The row is removed in the same scope that reads it, so a second take of the same id
            // gets held_cart_not_found.
            set.Remove(row);

            var lines = snapshot.Lines.Select(l => CartLine.Restore(
                l.LineId,
                new CartItem(l.ItemId, l.Name, l.Code, l.ListPrice, l.CostPrice, l.VatPercent, l.IsService),
                l.Quantity, l.UnitPrice));
            // A snapshot with an empty cart id gets a new one instead.
            var cart = Cart.Restore(snapshot.CartId == Guid.Empty ? Guid.NewGuid() : snapshot.CartId, lines);

            // The server id takes precedence over the client id; with neither, no customer is
            // restored.
            CustomerRef? customerRef =
                snapshot.CustomerServerId is { } s ? CustomerRef.Server(s) :
                snapshot.CustomerClientId is { } c ? CustomerRef.Client(c) :
                null;

            return Result<ResumedCart>.Ok(new ResumedCart(cart, customerRef, snapshot.Note));
        }, ct);

    public Task DeleteAsync(Guid heldCartId, CancellationToken ct = default) =>
        _db.WriteAsync(async scope =>
        {
            var set = scope.Db.Set<HeldCart>();
            var row = await set.FindAsync(new object[] { heldCartId }, ct);
            // A missing id is not an error: the call succeeds whether or not a row was removed.
            if (row is not null) set.Remove(row);
            return true;
        }, ct);

    private static HeldCartSummary ToSummary(HeldCart h) => new(
        h.Id, h.CashierName, h.HeldAtUtc, h.Label, h.CustomerName, h.ItemCount, h.GrandTotal);
}
