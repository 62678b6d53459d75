using Zenmerix.Desktop.Core.Results;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// Client-side checkout: settles the cart and records the sale locally for the outbox.
/// </summary>
public interface ICheckoutService
{
    /// <summary>Settles the cart and enqueues the sale; a <see cref="CheckoutResult"/> on success.</summary>
    Task<Result<CheckoutResult>> ExecuteAsync(CheckoutRequest request, CancellationToken ct = default);
}
