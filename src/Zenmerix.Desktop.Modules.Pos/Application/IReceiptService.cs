namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// Assembles a <see cref="Receipt"/> for a stored sale.
/// </summary>
public interface IReceiptService
{
    /// <summary>The receipt for a local sale.</summary>
    Task<Receipt> BuildAsync(Guid saleId, CancellationToken ct = default);
}
