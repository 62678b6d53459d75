using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.Modules.Pos.Domain;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// Parking and resuming carts locally.
/// </summary>
public interface IHeldCarts
{
    /// <summary>Parks <paramref name="cart"/> so the live one is free.</summary>
    Task<Result<HeldCartSummary>> HoldAsync(
        Cart cart, CustomerSummary? customer, string? label, string? note, CancellationToken ct = default);

    /// <summary>Parked carts.</summary>
    Task<IReadOnlyList<HeldCartSummary>> ListAsync(CancellationToken ct = default);

    /// <summary>Loads a parked cart back for editing.</summary>
    Task<Result<ResumedCart>> TakeAsync(Guid heldCartId, CancellationToken ct = default);

    /// <summary>Discards a parked cart.</summary>
    Task DeleteAsync(Guid heldCartId, CancellationToken ct = default);
}
