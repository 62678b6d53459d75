namespace Zenmerix.Desktop.Infrastructure.Hosting;

/// <summary>
/// A long-lived background unit run by <see cref="DesktopBackgroundHost"/>.
/// </summary>
public interface IDesktopBackgroundService
{
    /// <summary>Stable, human-readable name for logs and diagnostics.</summary>
    string Name { get; }

    /// <summary>
    /// The service body. The host owns the cancellation token. Workers must
    /// honour it promptly — including around every awaited operation — so
    /// shutdown completes.
    /// </summary>
    Task RunAsync(CancellationToken ct);
}
