/*
 * Runs the device heartbeat loop. While the device is Active or ModuleDisabled, each pass builds
 * one HeartbeatRequest from the local database, sends it and applies the answer. It then sleeps
 * for the override or the stored policy interval. A successful answer marks the server reachable,
 * deletes the acknowledged offline intervals and ended sessions, stores the returned policy for
 * the next sleep and follows the device status. BeatAsync holds a one-slot gate, so concurrent
 * calls run one after another.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Infrastructure.Api;
using Zenmerix.Desktop.Infrastructure.Hosting;
using Zenmerix.Desktop.Infrastructure.Identity;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Desktop.Infrastructure.Sync;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Infrastructure.Agent;

/// <summary>
/// The device heartbeat, while the till is enrolled and not revoked: every policy interval (or
/// <see cref="DesktopInfrastructureOptions.HeartbeatIntervalOverride"/>) it refreshes this run's
/// app session and reports the outbox figures, the closed offline intervals and the app sessions.
/// The rows the server acknowledges are deleted (this run's session is kept and marked reported);
/// the answer's policy is stored, its device status followed, and PullRequested asks for a sync.
/// </summary>
internal sealed class HeartbeatService : IDesktopBackgroundService
{
    private readonly ILocalDatabase _db;
    private readonly ApiClient _api;
    private readonly IConnectivityMonitor _monitor;
    private readonly ICurrentSession _session;
    private readonly DeviceStatus _device;
    private readonly DeviceRevoker _revoker;
    private readonly ISyncCoordinator _sync;
    private readonly IAppInfo _app;
    private readonly DesktopInfrastructureOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<HeartbeatService> _log;
    /// <summary>
    /// One-slot gate around BeatAsync, so the loop and any other caller never interleave reading
    /// the rows and deleting the acknowledged ones.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public HeartbeatService(ILocalDatabase db, ApiClient api, IConnectivityMonitor monitor, ICurrentSession session,
        DeviceStatus device, DeviceRevoker revoker, ISyncCoordinator sync, IAppInfo app, DesktopInfrastructureOptions options,
        TimeProvider time, ILogger<HeartbeatService> log)
    {
        _db = db;
        _api = api;
        _monitor = monitor;
        _session = session;
        _device = device;
        _revoker = revoker;
        _sync = sync;
        _app = app;
        _options = options;
        _time = time;
        _log = log;
    }

    public string Name => "Heartbeat";

    public async Task RunAsync(CancellationToken ct)
    {
        while (true)
        {
            // In any other state the beat is skipped but the loop keeps running, so beats resume
            // once the state is Active or ModuleDisabled again.
            if (_device.State is DeviceLifecycleState.Active or DeviceLifecycleState.ModuleDisabled)
            {
                try
                {
                    await BeatAsync(ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any failure except cancellation is logged and the loop goes on to its delay;
                    // cancellation ends RunAsync.
                    _log.LogError(ex, "Heartbeat failed");
                }
            }

            // The policy is read again on every pass, so a policy just stored by the beat sets
            // this very sleep. Example: HeartbeatIntervalSeconds 60 with no override gives 60 s,
            // while an override of 10 s wins whatever the policy says.
            var policy = await _db.ReadAsync(db => db.GetPolicyAsync(ct), ct);
            await Task.Delay(_options.HeartbeatIntervalOverride ?? TimeSpan.FromSeconds(policy.HeartbeatIntervalSeconds), _time, ct);
        }
    }

    /// <summary>Sends one heartbeat and applies its answer; false when the server was not reached or refused it.</summary>
    internal async Task<bool> BeatAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var request = await _db.WriteAsync(async scope =>
            {
                // The last open session in start order is taken as this run's. Only it gets
                // LastActivityAtUtc refreshed, which the bootstrapper uses as the end time if the
                // run never shuts down.
                var sessions = await scope.Db.Set<AppSessionRow>().OrderBy(s => s.StartedAtUtc).ToListAsync(ct);
                var running = sessions.LastOrDefault(s => s.EndedAtUtc == null);
                if (running is not null) running.LastActivityAtUtc = scope.UtcNow;
                var stats = await OutboxQueries.ReadStatsAsync(scope.Db, ct);
                // Only closed intervals are sent; the one still open waits until a later state
                // change closes it.
                var intervals = await scope.Db.Set<ConnectivityIntervalRow>()
                    .Where(i => i.OfflineToUtc != null).OrderBy(i => i.OfflineFromUtc).ToListAsync(ct);
                // AppSessionId is Guid.Empty when no session is open. Every session row, ended or
                // not, is sent, so the server can acknowledge each one.
                return new HeartbeatRequest
                {
                    AppVersion = _app.AppVersion,
                    OsVersion = _app.OsVersion,
                    DeviceTimeUtc = scope.UtcNow,
                    AppSessionId = running?.Id ?? Guid.Empty,
                    CurrentUserId = _session.Current?.UserId,
                    PendingOps = stats.PendingOps,
                    RejectedOps = stats.RejectedOps,
                    OldestPendingAtUtc = stats.OldestPendingAtUtc,
                    LastPushAtUtc = await scope.Db.GetSettingAsync<DateTime?>(SettingKeys.LastPushUtc, ct),
                    LastPullAtUtc = await scope.Db.GetSettingAsync<DateTime?>(SettingKeys.LastPullUtc, ct),
                    LastDeviceSeq = stats.LastDeviceSeq,
                    Connectivity = [.. intervals.Select(i => new ConnectivityIntervalDto
                    {
                        Id = i.Id, OfflineFromUtc = i.OfflineFromUtc, OfflineToUtc = i.OfflineToUtc!.Value, Kind = i.Kind,
                    })],
                    AppSessions = [.. sessions.Select(s => new AppSessionDto
                    {
                        Id = s.Id, StartedAtUtc = s.StartedAtUtc, EndedAtUtc = s.EndedAtUtc, EndKind = s.EndKind, AppVersion = s.AppVersion,
                    })],
                };
            }, ct);

            var answer = await _api.HeartbeatAsync(request, ct);
            if (!answer.IsSuccess)
            {
                // A transient error asks the monitor for a background probe; any other error goes
                // to the revoker. Either way nothing local is deleted, so the same rows are sent
                // again on the next beat.
                if (answer.Error.IsTransient()) _monitor.RequestProbe();
                else await _revoker.ObserveAsync(answer.Error, ct);
                return false;
            }

            var response = answer.Value;
            // The answer proves the server is reachable, so the monitor moves to Online now. This
            // closes any open offline interval, which the next beat then reports.
            await _monitor.ReportReachableAsync(ct);
            await _db.WriteAsync(async scope =>
            {
                var intervals = response.AckedConnectivityIds;
                scope.Db.Set<ConnectivityIntervalRow>().RemoveRange(
                    await scope.Db.Set<ConnectivityIntervalRow>().Where(i => intervals.Contains(i.Id)).ToListAsync(ct));
                var sessions = response.AckedAppSessionIds;
                foreach (var acked in await scope.Db.Set<AppSessionRow>().Where(s => sessions.Contains(s.Id)).ToListAsync(ct))
                {
                    // An acknowledged session that is still open is this run's, so it is kept and
                    // only marked reported; ended sessions are deleted.
                    if (acked.EndedAtUtc is null) acked.ReportedAtUtc = scope.UtcNow;
                    else scope.Db.Remove(acked);
                }

                // Saved in the same write as the deletions; RunAsync reads it back to set the next
                // sleep.
                await scope.SetSettingAsync(SettingKeys.Policy, response.Policy, ct);
                return true;
            }, ct);

            switch (response.DeviceStatus)
            {
                case DeviceStatuses.Revoked:
                    await _revoker.RevokeAsync(ct);
                    break;
                case DeviceStatuses.ModuleDisabled:
                    await _device.SetModuleDisabledAsync(true, ct);
                    break;
                case DeviceStatuses.Active:
                    await _device.SetModuleDisabledAsync(false, ct);
                    break;
            }

            // This only requests a sync; the beat returns without waiting for it.
            if (response.PullRequested) _sync.RequestSync();
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }
}
