using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Composition;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Infrastructure;
using Zenmerix.Desktop.Infrastructure.Identity;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Desktop.WebHost;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Tests.TestSupport;

/// <summary>
/// Infrastructure and the modules registered as the program registers them, with the WebHost's platform stand-ins,
/// on a real database file in a temporary folder (the secrets live beside it, not inside it).
/// </summary>
internal sealed class LocalDbHost : IAsyncDisposable
{
    public static readonly Guid DeviceId = Guid.Parse("0197a000-0000-7000-8000-000000000001");

    private LocalDbHost(string root, bool encrypt, TimeProvider? time)
    {
        Root = root;
        _encrypt = encrypt;
        var services = new ServiceCollection();
        if (time is not null) services.AddSingleton(time);
        services.AddSingleton<IAppPaths>(new WebHostAppPaths(DataDirectory));
        services.AddSingleton<ISecretStore>(new FileSecretStore(Path.Combine(root, "secrets")));
        services.AddSingleton<INetworkStatus, AlwaysOnlineNetworkStatus>();
        services.AddSingleton<IAppInfo, ProcessAppInfo>();
        services.AddDesktopInfrastructure(new DesktopInfrastructureOptions
        {
            ServerBaseUrl = new Uri("https://server.test/"),
            DataDirectory = DataDirectory,
            EncryptDatabase = encrypt,
        });
        services.AddDesktopModules(DesktopModules.Create());
        services.TryAddSingleton<IOutboxReader, LocalOutboxReader>();
        Services = services.BuildServiceProvider();
    }

    private readonly bool _encrypt;

    public string Root { get; }
    public string DataDirectory => Path.Combine(Root, "data");
    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Creates the data folder, loads the key and the schema, and restores device state.</summary>
    public static async Task<LocalDbHost> StartAsync(string? root = null, bool encrypt = false, TimeProvider? time = null)
    {
        var host = new LocalDbHost(root ?? Path.Combine(Path.GetTempPath(), "zenmerix-tests", Guid.NewGuid().ToString("N")), encrypt, time);
        Directory.CreateDirectory(host.DataDirectory);
        await host.Get<LocalDatabaseFile>().LoadKeyAsync();
        await using (var db = await host.Get<IDbContextFactory<LocalDbContext>>().CreateDbContextAsync())
            await db.Database.EnsureCreatedAsync();
        await host.Get<DeviceContext>().LoadAsync();
        await host.Get<DeviceStatus>().LoadAsync();
        return host;
    }

    /// <summary>
    /// Enrolls the device and signs a cashier in, as the enrollment and auth services do, holding
    /// <paramref name="permissions"/> ("Item Cart" when none are given).
    /// </summary>
    public async Task EnrollAndSignInAsync(params string[] permissions)
    {
        await Get<ISecretStore>().SetAsync(SecretKeys.DeviceSecret, $"{DeviceId}:{new string('s', 40)}");
        await Get<DeviceContext>().SetEnrollmentAsync(
            new DeviceEnrollment(DeviceId, "T02", "tenant-1", "Tenant One", new Uri("https://server.test/")));
        Get<CurrentSession>().SignIn(new CashierSession("user-1", "Ana Lopez", null,
            permissions.Length == 0 ? ["Item Cart"] : permissions.ToHashSet(), AuthMethod.PasswordOnline, DateTime.UtcNow, DateTime.UtcNow));
    }

    /// <summary>Applies one pull page to the handler for <paramref name="entity"/>, as the pull engine does.</summary>
    public Task ApplyAsync(string entity, long generation, params EntityChange[] changes) =>
        Get<ILocalDatabase>().WriteAsync(async scope =>
        {
            await Services.GetServices<ISyncEntityHandler>().Single(h => h.Entity == entity)
                .ApplyAsync(changes, generation, scope, default);
            return true;
        });

    /// <summary>Prunes every handler after a complete snapshot of <paramref name="generation"/>.</summary>
    public Task PruneAsync(long generation) =>
        Get<ILocalDatabase>().WriteAsync(async scope =>
        {
            foreach (var handler in Services.GetServices<ISyncEntityHandler>()) await handler.PruneAsync(generation, scope, default);
            return true;
        });

    public static EntityChange Upsert(string entity, object id, object dto) =>
        new() { Entity = entity, Id = id.ToString()!, Op = ChangeOps.Upsert, DataJson = SyncJson.Serialize(dto) };

    public static EntityChange Delete(string entity, long id) => new() { Entity = entity, Id = id.ToString(), Op = ChangeOps.Delete };

    /// <summary>Stops this host and starts a new one on the same folder, as the next run of the till would.</summary>
    public async Task<LocalDbHost> RestartAsync(TimeProvider? time = null)
    {
        await Services.DisposeAsync();
        return await StartAsync(Root, _encrypt, time);
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(Root)) Directory.Delete(Root, recursive: true);
    }
}
