using Zenmerix.Desktop.Core.Results;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// Prints a <see cref="Receipt"/> in the chosen <see cref="ReceiptFormat"/>.
/// </summary>
public interface IReceiptPrinter
{
    /// <summary>Sends the receipt to the printer.</summary>
    Task<Result> PrintAsync(Receipt receipt, ReceiptFormat format, CancellationToken ct = default);
}
