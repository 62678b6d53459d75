using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Infrastructure.Agent;
using Zenmerix.Desktop.Infrastructure.Api;
using Zenmerix.Desktop.Infrastructure.Hosting;
using Zenmerix.Desktop.Infrastructure.Identity;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Infrastructure.Sync;

/// <summary>
/// The sync engine. A cycle pushes the pending outbox (SyncCoordinator.Push.cs), then pulls the
/// server's changes (SyncCoordinator.Pull.cs). Cycles run one at a time: at start, on
/// <see cref="RequestSync"/> (debounced), after each outbox commit, when connectivity comes back,
/// every <see cref="Interval"/>, and at once on <see cref="SyncNowAsync"/>. Only an Active device
/// syncs; while the server is not reachable a cycle only probes and refreshes the counts.
/// <see cref="StatusChanged"/> fires only when the status differs from the last one.
/// </summary>
internal sealed partial class SyncCoordinator : ISyncCoordinator, IDesktopBackgroundService
{
    /// <summary>Period of the timer-driven cycle.</summary>
    internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);

    /// <summary>Requests arriving this close together run one cycle.</summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(300);

    private readonly ILocalDatabase _db;
    private readonly ApiClient _api;
    private readonly IConnectivityMonitor _monitor;
    private readonly DeviceStatus _device;
    private readonly DeviceRevoker _revoker;
    private readonly IEnumerable<ISyncEntityHandler> _entityHandlers;
    private readonly IEnumerable<IOutboxResultHandler> _resultHandlers;
    private readonly TimeProvider _time;
    private readonly ILogger<SyncCoordinator> _log;
    private readonly SemaphoreSlim _cycle = new(1, 1);
    private readonly Channel<bool> _requests = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
    private readonly object _statusGate = new();
    private SyncStatus _status = SyncStatus.Initial;
    private volatile bool _syncing;
    private volatile string? _lastError;

    public SyncCoordinator(ILocalDatabase db, ApiClient api, IConnectivityMonitor monitor, DeviceStatus device,
        DeviceRevoker revoker, IOutboxSignal signal, IEnumerable<ISyncEntityHandler> entityHandlers,
        IEnumerable<IOutboxResultHandler> resultHandlers, TimeProvider time, ILogger<SyncCoordinator> log)
    {
        _db = db;
        _api = api;
        _monitor = monitor;
        _device = device;
        _revoker = revoker;
        _entityHandlers = entityHandlers;
        _resultHandlers = resultHandlers;
        _time = time;
        _log = log;

        signal.OperationsCommitted += (_, _) => RequestSync();
        monitor.StateChanged += OnConnectivityChanged;
        device.Changed += (_, _) =>
        {
            if (device.State == DeviceLifecycleState.Active) RequestSync();
        };
    }

    public string Name => "Sync";

    public SyncStatus Status
    {
        get { lock (_statusGate) return _status; }
    }

    public event EventHandler<SyncStatus>? StatusChanged;

    public void RequestSync() => _requests.Writer.TryWrite(true);

    public async Task<bool> SyncNowAsync(CancellationToken ct = default)
    {
        try
        {
            return await RunCycleAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Sync cycle failed");
            return false;
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Interval, _time);
        var tick = timer.WaitForNextTickAsync(ct).AsTask();
        while (true)
        {
            await SyncNowAsync(ct);
            ct.ThrowIfCancellationRequested();

            var request = _requests.Reader.WaitToReadAsync(ct).AsTask();
            if (await Task.WhenAny(request, tick) == tick)
            {
                await tick;
                tick = timer.WaitForNextTickAsync(ct).AsTask();
            }
            else
            {
                await request;
                await Task.Delay(Debounce, _time, ct);
            }

            while (_requests.Reader.TryRead(out _))
            {
            }
        }
    }

    /// <summary>One cycle: push, then pull. True when both went through.</summary>
    private async Task<bool> RunCycleAsync(CancellationToken ct)
    {
        await _cycle.WaitAsync(ct);
        try
        {
            if (_device.State != DeviceLifecycleState.Active
                || (_monitor.State != ConnectivityState.Online
                    && await _monitor.ProbeNowAsync(ct) != ConnectivityState.Online))
            {
                await RefreshAsync(ct);
                return false;
            }

            _syncing = true;
            await RefreshAsync(ct);
            string? error;
            try
            {
                error = await FailureAsync(await PushAsync(ct) ?? await PullAsync(ct), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogError(ex, "Sync cycle failed");
                error = ex.Message;
            }
            finally
            {
                _syncing = false;
            }

            _lastError = error;
            if (error is null) await _monitor.ReportReachableAsync(ct);
            await RefreshAsync(ct);
            return error is null;
        }
        finally
        {
            _cycle.Release();
        }
    }

    /// <summary>
    /// Acts on a failed push or pull and gives the message to show: a revoked device is revoked,
    /// a paused module or a blocked licence pauses the device, a transport failure re-probes the
    /// server.
    /// </summary>
    private async Task<string?> FailureAsync(Error? error, CancellationToken ct)
    {
        if (error is null) return null;
        _log.LogWarning("Sync failed: {Code} {Message}", error.Code, error.Message);
        if (error.IsTransient()) await _monitor.ProbeNowAsync(ct);
        else if (error.Code is SyncErrorCodes.ModuleDisabled or SyncErrorCodes.LicenseBlocked) await _device.SetModuleDisabledAsync(true, ct);
        else await _revoker.ObserveAsync(error, ct);
        return error.Message;
    }

    private void OnConnectivityChanged(object? sender, ConnectivityState state)
    {
        Publish(s => s with { Connectivity = state, OfflineSinceUtc = _monitor.OfflineSinceUtc });
        // Back online outside a cycle: catch up. (A cycle's own probe goes on with that cycle.)
        if (state == ConnectivityState.Online && _cycle.CurrentCount > 0) RequestSync();
    }

    /// <summary>Re-reads the outbox figures and sync times and publishes the status.</summary>
    private async Task RefreshAsync(CancellationToken ct)
    {
        var (stats, lastPush, lastPull) = await _db.ReadAsync(async db => (
            await OutboxQueries.ReadStatsAsync(db, ct),
            await db.GetSettingAsync<DateTime?>(SettingKeys.LastPushUtc, ct),
            await db.GetSettingAsync<DateTime?>(SettingKeys.LastPullUtc, ct)), ct);
        Publish(_ => new SyncStatus(_monitor.State, _syncing, stats.PendingOps, stats.RejectedOps,
            stats.OldestPendingAtUtc, lastPush, lastPull, _lastError, _monitor.OfflineSinceUtc));
    }

    private void Publish(Func<SyncStatus, SyncStatus> change)
    {
        SyncStatus next;
        lock (_statusGate)
        {
            next = change(_status);
            if (next == _status) return;
            _status = next;
        }

        StatusChanged?.Invoke(this, next);
    }
}
