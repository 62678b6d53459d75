using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Modules.Pos.Application;

namespace Zenmerix.Desktop.Modules.Pos.UI.Printing;

/// <summary>
/// The browser implementation of <see cref="IReceiptPrinter"/>: it does not talk to
/// the operating system at all — it hands the receipt to <see cref="ReceiptPrintHost"/>.
/// The host attaches itself while visible and clears the link when the page goes away.
/// </summary>
public sealed class BrowserReceiptPrinter : IReceiptPrinter
{
    // The host this printer hands receipts to. Null when no host is attached —
    // printing is then refused with a Result that says so, never thrown.
    private ReceiptPrintHost? _host;

    // Both are called by ReceiptPrintHost; nothing else should touch the link.
    internal void Attach(ReceiptPrintHost host) => _host = host;
    /// <summary>
    /// Only the host still attached may clear the link, so an old page leaving after a newer host
    /// attached keeps the newer link.
    /// </summary>
    internal void Detach(ReceiptPrintHost host) { if (ReferenceEquals(_host, host)) _host = null; }

    /// <summary>
    /// Sends <paramref name="receipt"/>, framed for <paramref name="format"/>, to the
    /// attached print host.
    /// </summary>
    public Task<Result> PrintAsync(Receipt receipt, ReceiptFormat format, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Read the field once so a Detach between the null check and the call cannot leave a null
        // host.
        var host = _host;
        return host is not null
            ? host.PrintAsync(receipt, format, ct)
            : Task.FromResult(Result.Fail("printer_unavailable", "Printing isn't available on this screen."));
    }
}
