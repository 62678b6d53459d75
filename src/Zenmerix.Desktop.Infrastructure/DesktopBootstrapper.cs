using Microsoft.EntityFrameworkCore;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Core.Ids;
using Zenmerix.Desktop.Infrastructure.Agent;
using Zenmerix.Desktop.Infrastructure.Hosting;
using Zenmerix.Desktop.Infrastructure.Identity;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Infrastructure;

/// <summary>
/// Start-up and shutdown of the local side: the data folder, the database key, the schema, the
/// device state and HLC, this run's app session and the background services. A failure throws;
/// DesktopLifecycle records it.
/// </summary>
public sealed class DesktopBootstrapper
{
    private readonly DesktopInfrastructureOptions _options;
    private readonly LocalDatabaseFile _file;
    private readonly IDbContextFactory<LocalDbContext> _contexts;
    private readonly ILocalDatabase _db;
    private readonly DeviceContext _device;
    private readonly DeviceStatus _status;
    private readonly IAppInfo _app;
    private readonly DesktopBackgroundHost _host;
    private Guid? _session;

    public DesktopBootstrapper(DesktopInfrastructureOptions options, LocalDatabaseFile file, IDbContextFactory<LocalDbContext> contexts,
        ILocalDatabase db, DeviceContext device, DeviceStatus status, IAppInfo app, DesktopBackgroundHost host)
    {
        _options = options;
        _file = file;
        _contexts = contexts;
        _db = db;
        _device = device;
        _status = status;
        _app = app;
        _host = host;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(_options.DataDirectory);
        await _file.LoadKeyAsync(ct);

        await using (var db = await _contexts.CreateDbContextAsync(ct))
        {
            if (_options.UseMigrations) await db.Database.MigrateAsync(ct);
            else await db.Database.EnsureCreatedAsync(ct);
        }

        // Loading the enrollment also resumes the HLC above the last stamp this device issued.
        await _device.LoadAsync(ct);
        await _status.LoadAsync(ct);

        _session = await _db.WriteAsync(async scope =>
        {
            var sessions = scope.Db.Set<AppSessionRow>();
            // A session still open was never stopped: the last run ended without shutting down.
            foreach (var open in await sessions.Where(s => s.EndedAtUtc == null).ToListAsync(ct))
            {
                open.EndedAtUtc = open.LastActivityAtUtc;
                open.EndKind = AppSessionEndKinds.Unclean;
            }

            var session = new AppSessionRow
            {
                Id = Uuid7.NewGuid(),
                AppVersion = _app.AppVersion,
                StartedAtUtc = scope.UtcNow,
                LastActivityAtUtc = scope.UtcNow,
            };
            sessions.Add(session);
            return session.Id;
        }, ct);

        _host.Start();
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        await _host.StopAsync(ct);
        if (_session is not { } id) return;

        await _db.WriteAsync(async scope =>
        {
            if (await scope.Db.Set<AppSessionRow>().FindAsync([id], ct) is { } session)
            {
                session.LastActivityAtUtc = scope.UtcNow;
                session.EndedAtUtc = scope.UtcNow;
                session.EndKind = AppSessionEndKinds.Clean;
            }

            return true;
        }, ct);
        _session = null;
    }
}
