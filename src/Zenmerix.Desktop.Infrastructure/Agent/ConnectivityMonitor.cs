using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Core.Ids;
using Zenmerix.Desktop.Infrastructure.Api;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Infrastructure.Agent;

/// <summary>
/// <see cref="IConnectivityMonitor"/> over <see cref="INetworkStatus"/> and the anonymous health
/// probe: no network is NoInternet, a failed probe ServerUnreachable, an answer Online. Probes run
/// one at a time. Every change closes the open offline interval and, when the new state is offline,
/// opens one of its kind (<see cref="ConnectivityIntervalRow"/>, reported by the heartbeat);
/// OfflineSinceUtc keeps the moment the failure started while the kind of failure changes.
/// </summary>
internal sealed class ConnectivityMonitor : IConnectivityMonitor
{
    private readonly ApiClient _api;
    private readonly INetworkStatus _network;
    private readonly ILocalDatabase _db;
    private readonly TimeProvider _time;
    private readonly ILogger<ConnectivityMonitor> _log;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile Snapshot _current = new(ConnectivityState.Unknown, null);

    public ConnectivityMonitor(ApiClient api, INetworkStatus network, ILocalDatabase db, TimeProvider time,
        ILogger<ConnectivityMonitor> log)
    {
        _api = api;
        _network = network;
        _db = db;
        _time = time;
        _log = log;
        _network.NetworkAvailabilityChanged += (_, _) => RequestProbe();
    }

    public ConnectivityState State => _current.State;

    public DateTime? OfflineSinceUtc => _current.OfflineSinceUtc;

    public event EventHandler<ConnectivityState>? StateChanged;

    public void RequestProbe() => _ = Task.Run(async () =>
    {
        try
        {
            await ProbeNowAsync();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Connectivity probe failed");
        }
    });

    public async Task<ConnectivityState> ProbeNowAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        ConnectivityState state;
        bool changed;
        try
        {
            state = !_network.IsNetworkAvailable ? ConnectivityState.NoInternet
                : (await _api.HealthAsync(ct)).IsSuccess ? ConnectivityState.Online
                : ConnectivityState.ServerUnreachable;
            changed = await MoveAsync(state, ct);
        }
        finally
        {
            _gate.Release();
        }

        if (changed) StateChanged?.Invoke(this, state);
        return state;
    }

    public async Task ReportReachableAsync(CancellationToken ct = default)
    {
        if (State == ConnectivityState.Online) return;
        bool changed;
        await _gate.WaitAsync(ct);
        try
        {
            changed = await MoveAsync(ConnectivityState.Online, ct);
        }
        finally
        {
            _gate.Release();
        }

        if (changed) StateChanged?.Invoke(this, ConnectivityState.Online);
    }

    /// <summary>Sets the state and records the interval change; false when nothing changed.</summary>
    private async Task<bool> MoveAsync(ConnectivityState state, CancellationToken ct)
    {
        var old = _current;
        if (old.State == state) return false;

        var now = _time.GetUtcNow().UtcDateTime;
        var kind = state switch
        {
            ConnectivityState.NoInternet => ConnectivityKinds.NoInternet,
            ConnectivityState.ServerUnreachable => ConnectivityKinds.ServerUnreachable,
            _ => null,
        };
        _current = new Snapshot(state, kind is null ? null : old.OfflineSinceUtc ?? now);

        try
        {
            await _db.WriteAsync(async scope =>
            {
                var intervals = scope.Db.Set<ConnectivityIntervalRow>();
                foreach (var open in await intervals.Where(i => i.OfflineToUtc == null).ToListAsync(ct))
                    open.OfflineToUtc = now;
                if (kind is not null)
                    intervals.Add(new ConnectivityIntervalRow { Id = Uuid7.NewGuid(), Kind = kind, OfflineFromUtc = now });
                return true;
            }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The interval is a diagnostic record; the state itself has changed either way.
            _log.LogWarning(ex, "Could not record the connectivity change to {State}", state);
        }

        return true;
    }

    private sealed record Snapshot(ConnectivityState State, DateTime? OfflineSinceUtc);
}
