using Microsoft.Extensions.Logging;

namespace Zenmerix.Desktop.Infrastructure.Hosting;

/// <summary>
/// Runs every registered <see cref="IDesktopBackgroundService"/> from start until stop. A service
/// that faults is logged and left stopped; the others keep running.
/// </summary>
public sealed class DesktopBackgroundHost
{
    private readonly IEnumerable<IDesktopBackgroundService> _services;
    private readonly ILogger<DesktopBackgroundHost> _log;
    private CancellationTokenSource? _stop;
    private Task _running = Task.CompletedTask;

    public DesktopBackgroundHost(IEnumerable<IDesktopBackgroundService> services, ILogger<DesktopBackgroundHost> log)
    {
        _services = services;
        _log = log;
    }

    public void Start()
    {
        if (_stop is not null) return;
        _stop = new CancellationTokenSource();
        var ct = _stop.Token;
        _running = Task.WhenAll(_services.Select(s => Task.Run(() => RunAsync(s, ct))));
    }

    /// <summary>Cancels every service and waits for them, or until <paramref name="ct"/> gives up.</summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        if (_stop is null) return;
        await _stop.CancelAsync();
        await _running.WaitAsync(ct);
        _stop.Dispose();
        _stop = null;
    }

    private async Task RunAsync(IDesktopBackgroundService service, CancellationToken ct)
    {
        try
        {
            await service.RunAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Background service {Service} failed", service.Name);
        }
    }
}
