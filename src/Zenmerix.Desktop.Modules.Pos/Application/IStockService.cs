using Zenmerix.Desktop.Modules.Pos.Domain;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// Speculative, local-only stock projection: the local pull quantity minus this device's sales
/// the server has not yet counted — pending ones (the server never saw them) and synced ones
/// acknowledged after the last pull.
/// </summary>
public interface IStockService
{
    /// <summary>
    /// Available quantity per item; <c>null</c> for items the device does not know, and where the
    /// projection reports no tracked quantity.
    /// </summary>
    Task<IReadOnlyDictionary<long, int?>> GetAvailableAsync(
        IEnumerable<long> itemIds, CancellationToken ct = default);

    /// <summary>Cart lines that need more stock than is projected available (empty cart → none).</summary>
    Task<IReadOnlyList<StockShortfall>> CheckAsync(Cart cart, CancellationToken ct = default);
}
