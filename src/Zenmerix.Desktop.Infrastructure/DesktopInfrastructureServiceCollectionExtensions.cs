/*
 * Registers every Infrastructure service as a singleton, using factory lambdas so nothing is
 * resolved until first use. Several concrete types are registered once and then forwarded to their
 * interfaces, so each interface shares one instance. The sync coordinator, heartbeat and update
 * check are collected as IDesktopBackgroundService. TryAdd registrations let the host supply its
 * own TimeProvider or update engine beforehand.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Zenmerix.Desktop.Application.Identity;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.ReferenceData;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Application.Updates;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Infrastructure.Agent;
using Zenmerix.Desktop.Infrastructure.Api;
using Zenmerix.Desktop.Infrastructure.Hosting;
using Zenmerix.Desktop.Infrastructure.Identity;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Desktop.Infrastructure.ReferenceData;
using Zenmerix.Desktop.Infrastructure.Sync;
using Zenmerix.Desktop.Infrastructure.Time;
using Zenmerix.Desktop.Infrastructure.Updates;
using Zenmerix.Sync.Contracts;
using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Desktop.Infrastructure;

public static class DesktopInfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// Registers Infrastructure as singletons. Resolves nothing here, so it also serves the
    /// design-time factory; the host supplies the platform services (IAppPaths, ISecretStore,
    /// INetworkStatus, IAppInfo) and may register its own IUpdateEngine first.
    /// </summary>
    public static IServiceCollection AddDesktopInfrastructure(this IServiceCollection services, DesktopInfrastructureOptions options)
    {
        // Both arguments are required; a null throws ArgumentNullException before anything is
        // registered.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        services.AddLogging();
        services.AddSingleton(options);
        // TryAdd keeps a TimeProvider the host registered earlier; otherwise the system clock is
        // used. The heartbeat delay and the monitor's interval timestamps both take their time
        // from it.
        services.TryAddSingleton(TimeProvider.System);

        // Local database
        services.AddSingleton(sp => new LocalDatabaseFile(options, sp.GetRequiredService<ISecretStore>()));
        // Only the factory is registered; the bootstrapper creates a context from it to migrate or
        // create the schema.
        services.AddDbContextFactory<LocalDbContext>();
        services.AddSingleton<OutboxSignal>();
        // Forwards to the OutboxSignal singleton so the concrete type and the interface resolve to
        // the same instance. A plain AddSingleton<IOutboxSignal, OutboxSignal> would build a
        // second one; the same pattern repeats below.
        services.AddSingleton<IOutboxSignal>(sp => sp.GetRequiredService<OutboxSignal>());
        services.AddSingleton<ILocalDatabase, LocalDatabase>();

        // Time
        services.AddSingleton<HlcProvider>();
        services.AddSingleton<ServerClock>();

        // Session and device state
        services.AddSingleton<CurrentSession>();
        services.AddSingleton<ICurrentSession>(sp => sp.GetRequiredService<CurrentSession>());
        services.AddSingleton<IActorProvider>(sp => sp.GetRequiredService<CurrentSession>());
        // Built by hand so the options object is passed in along with the resolved services.
        services.AddSingleton(sp => new DeviceContext(sp.GetRequiredService<ILocalDatabase>(),
            sp.GetRequiredService<ISecretStore>(), sp.GetRequiredService<HlcProvider>(), options));
        services.AddSingleton<IDeviceContext>(sp => sp.GetRequiredService<DeviceContext>());
        services.AddSingleton(sp => new DeviceStatus(sp.GetRequiredService<ILocalDatabase>(), sp.GetRequiredService<DeviceContext>()));
        services.AddSingleton<IDeviceStatus>(sp => sp.GetRequiredService<DeviceStatus>());
        services.AddSingleton<DeviceRevoker>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IEnrollmentService, EnrollmentService>();

        // Reference data and its pull handlers
        services.AddSingleton<IReferenceData, ReferenceDataService>();
        // Each ISyncEntityHandler registration adds one more handler; resolving
        // IEnumerable<ISyncEntityHandler> returns all of them, in this order.
        services.AddSingleton<ISyncEntityHandler, PaymentTypeSyncHandler>();
        services.AddSingleton<ISyncEntityHandler, CurrencySyncHandler>();
        services.AddSingleton<ISyncEntityHandler, VatRateSyncHandler>();
        services.AddSingleton<ISyncEntityHandler, CashierSyncHandler>();
        // The company and settings handlers share one generic type and are told apart by the
        // entity name passed in.
        services.AddSingleton<ISyncEntityHandler>(sp => new SingletonSyncHandler<CompanySyncDto>(
            SyncEntities.Company, sp.GetRequiredService<ILogger<SingletonSyncHandler<CompanySyncDto>>>()));
        services.AddSingleton<ISyncEntityHandler>(sp => new SingletonSyncHandler<TenantSettingsSyncDto>(
            SyncEntities.Settings, sp.GetRequiredService<ILogger<SingletonSyncHandler<TenantSettingsSyncDto>>>()));

        // Start-up and background services
        services.AddSingleton<DesktopBackgroundHost>();
        services.AddSingleton<DesktopBootstrapper>();

        // Connectivity, sync and heartbeat
        services.AddSingleton<IConnectivityMonitor, ConnectivityMonitor>();
        services.AddSingleton<SyncCoordinator>();
        services.AddSingleton<ISyncCoordinator>(sp => sp.GetRequiredService<SyncCoordinator>());
        // SyncCoordinator serves as both the sync coordinator and a background service; forwarding
        // keeps it a single instance.
        services.AddSingleton<IDesktopBackgroundService>(sp => sp.GetRequiredService<SyncCoordinator>());
        services.AddSingleton<HeartbeatService>();
        // Forwarded for the same reason, so the instance the host runs is the one whose BeatAsync
        // the gate protects.
        services.AddSingleton<IDesktopBackgroundService>(sp => sp.GetRequiredService<HeartbeatService>());

        // Server API (the in-process server's handler in tests)
        ApiClient.Register(services, options.PrimaryHttpHandlerFactory);

        // Updates: the host's engine wins (MauiProgram registers Velopack's first).
        services.TryAddSingleton<IUpdateEngine>(sp => new DisabledUpdateEngine(sp.GetRequiredService<IAppInfo>().AppVersion));
        services.AddSingleton<IAppUpdates, AppUpdates>();
        services.AddSingleton<IDesktopBackgroundService, UpdateCheckService>();

        // Returned for chaining.
        return services;
    }
}
