using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Application.Updates;

namespace Zenmerix.Desktop.Infrastructure.Updates;

/// <summary>
/// App self-update over the host's <see cref="IUpdateEngine"/>. A check that finds a version
/// downloads it at once (Downloading with its percent) and leaves it ReadyToRestart; the restart
/// is the operator's choice. Reads NotSupported, and does nothing, when the engine cannot update.
/// A failed check never throws: its message stays in LastError and the state goes back to the
/// one the check started from.
/// </summary>
public sealed class AppUpdates : IAppUpdates
{
    private readonly IUpdateEngine _engine;
    private readonly TimeProvider _time;
    private readonly ILogger<AppUpdates> _log;
    /// <summary>One check at a time: the timer's and the operator's never overlap.</summary>
    private readonly SemaphoreSlim _checking = new(1, 1);
    private AppUpdateStatus _status;
    private int _restarting;

    public AppUpdates(IUpdateEngine engine, TimeProvider time, ILogger<AppUpdates> log)
    {
        _engine = engine;
        _time = time;
        _log = log;
        _status = new AppUpdateStatus(engine.IsSupported ? AppUpdateState.Idle : AppUpdateState.NotSupported,
            engine.CurrentVersion, engine.Channel, null, null, null, null);
    }

    public AppUpdateStatus Status => Volatile.Read(ref _status);

    public event EventHandler<AppUpdateStatus>? StatusChanged;

    public async Task<AppUpdateStatus> CheckNowAsync(CancellationToken ct = default)
    {
        // Nothing to check without an updater, and nothing more to fetch once an update waits
        // for its restart. A check already running answers for this call too.
        if (!_engine.IsSupported || Status.IsReadyToRestart || !await _checking.WaitAsync(0, ct))
        {
            return Status;
        }

        var before = Status;
        try
        {
            Publish(before with { State = AppUpdateState.Checking });
            var version = await _engine.CheckAsync(ct);
            var checkedUtc = _time.GetUtcNow().UtcDateTime;
            if (version is null)
            {
                return Publish(before with
                {
                    State = AppUpdateState.UpToDate, AvailableVersion = null, DownloadPercent = null,
                    LastCheckedUtc = checkedUtc, LastError = null,
                });
            }

            Publish(before with
            {
                State = AppUpdateState.Downloading, AvailableVersion = version, DownloadPercent = 0,
                LastCheckedUtc = checkedUtc, LastError = null,
            });
            await _engine.DownloadAsync(OnProgress, ct);
            return Publish(Status with { State = AppUpdateState.ReadyToRestart, DownloadPercent = 100 });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Stopped (shutdown): back to where the check started, with nothing to report.
            return Publish(before);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Update check failed");
            return Publish(before with { LastError = ex.Message });
        }
        finally
        {
            _checking.Release();
        }
    }

    public async Task<bool> RestartToUpdateAsync(CancellationToken ct = default)
    {
        // Only a downloaded update is applied, and only once: the engine ends this process.
        if (!_engine.IsSupported || !Status.IsReadyToRestart || Interlocked.Exchange(ref _restarting, 1) == 1)
        {
            return false;
        }

        try
        {
            await _engine.ApplyAndRestartAsync(ct);
            return true;
        }
        catch
        {
            // The caller shows the failure and may try again.
            Volatile.Write(ref _restarting, 0);
            throw;
        }
    }

    /// <summary>
    /// The engine reports progress from its own thread, often with the same percent again; only a
    /// new percent while downloading is published.
    /// </summary>
    private void OnProgress(int percent)
    {
        var status = Status;
        if (status.State == AppUpdateState.Downloading && status.DownloadPercent != percent)
        {
            Publish(status with { DownloadPercent = percent });
        }
    }

    private AppUpdateStatus Publish(AppUpdateStatus status)
    {
        Volatile.Write(ref _status, status);
        StatusChanged?.Invoke(this, status);
        return status;
    }
}
