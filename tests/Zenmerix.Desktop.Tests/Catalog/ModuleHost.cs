using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Infrastructure;
using Zenmerix.Desktop.Infrastructure.Identity;
using Zenmerix.Desktop.Infrastructure.Persistence;
using Zenmerix.Desktop.WebHost;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Tests.Catalog;

/// <summary>
/// Infrastructure and the given modules registered as the program registers them (the WebHost's
/// platform stand-ins, AddDesktopInfrastructure, each module's services and the module itself),
/// on a fresh database file.
/// </summary>
internal sealed class ModuleHost : IAsyncDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zenmerix-module-").FullName;

    private ModuleHost(IDesktopModule[] modules)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IAppPaths>(new WebHostAppPaths(Path.Combine(_root, "data")));
        services.AddSingleton<ISecretStore>(new FileSecretStore(Path.Combine(_root, "secrets")));
        services.AddSingleton<INetworkStatus, AlwaysOnlineNetworkStatus>();
        services.AddSingleton<IAppInfo, ProcessAppInfo>();
        services.AddDesktopInfrastructure(new DesktopInfrastructureOptions
        {
            ServerBaseUrl = new Uri("https://server.test/"),
            DataDirectory = Path.Combine(_root, "data"),
        });
        services.AddSingleton<IOutboxReader, LocalOutboxReader>();
        foreach (var module in modules)
        {
            module.ConfigureServices(services);
            services.AddSingleton(module);
        }
        Services = services.BuildServiceProvider();
    }

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<ModuleHost> StartAsync(params IDesktopModule[] modules)
    {
        var host = new ModuleHost(modules);
        Directory.CreateDirectory(Path.Combine(host._root, "data"));
        await host.Get<LocalDatabaseFile>().LoadKeyAsync();
        await using var db = await host.Get<IDbContextFactory<LocalDbContext>>().CreateDbContextAsync();
        await db.Database.EnsureCreatedAsync();
        return host;
    }

    /// <summary>Enrolls the device and signs in a cashier holding <paramref name="permissions"/>.</summary>
    public async Task SignInAsync(params string[] permissions)
    {
        await Get<DeviceContext>().SetEnrollmentAsync(new DeviceEnrollment(
            Guid.Parse("0197a000-0000-7000-8000-000000000002"), "T03", "tenant-1", "Tenant One", new Uri("https://server.test/")));
        Get<CurrentSession>().SignIn(new CashierSession("user-7", "Kwame Asare", null, permissions.ToHashSet(),
            AuthMethod.PasswordOnline, DateTime.UtcNow, DateTime.UtcNow));
    }

    /// <summary>Applies one pull page to the module's handler for <paramref name="entity"/>, as the pull engine does.</summary>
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

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }
}
