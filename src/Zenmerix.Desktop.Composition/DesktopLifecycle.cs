/*
 * Runs the bootstrapper's start and stop and records the start-up outcome on the shared
 * AppStartupState: starting before the start, ready on success, failed with the exception
 * otherwise. Cancellation by the caller propagates, and shutdown errors are only logged.
 */
using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Infrastructure;
using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.Composition;

public sealed class DesktopLifecycle
{
    private readonly DesktopBootstrapper _bootstrapper;
    private readonly AppStartupState _startup;
    private readonly ILogger<DesktopLifecycle> _log;

    public DesktopLifecycle(DesktopBootstrapper bootstrapper, AppStartupState startup, ILogger<DesktopLifecycle> log)
    {
        _bootstrapper = bootstrapper;
        _startup = startup;
        _log = log;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        _startup.MarkStarting();

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so MarkReady runs there.
            await _bootstrapper.StartAsync(ct).ConfigureAwait(true);
            _startup.MarkReady();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown only when the caller's token was cancelled, leaving the state at starting;
            // other cancellations fall through to the failure branch.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogCritical(ex, "Desktop start-up failed");
            // The failure is recorded instead of thrown, so callers must check the state.
            _startup.MarkFailed(ex);
        }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        try
        {
            await _bootstrapper.StopAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Every exception is swallowed, so StopAsync does not fault.
            _log.LogError(ex, "Desktop shutdown failed");
        }
    }
}
