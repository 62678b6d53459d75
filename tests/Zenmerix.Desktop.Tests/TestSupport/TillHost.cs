using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Composition;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Tests.Identity;
using Zenmerix.Desktop.UI.Shell;
using Zenmerix.Desktop.WebHost;
using Zenmerix.Server;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Tests.TestSupport;

/// <summary>
/// The till composed as the WebHost composes it (platform stand-ins, then AddZenmerixDesktop) on
/// a fresh data folder, optionally talking to the stand-in server in process.
/// </summary>
public sealed class TillHost : IAsyncDisposable
{
    private readonly ServiceProvider _services;
    private bool _stopped;
    private bool _ownsServer;

    private TillHost(string root, StandInServer? server, Action<IServiceCollection>? configure)
    {
        Root = root;
        Server = server;
        var services = new ServiceCollection();
        services.AddLogging();
        configure?.Invoke(services);
        services.AddSingleton<IAppPaths>(new WebHostAppPaths(Path.Combine(root, "data")));
        services.AddSingleton<ISecretStore>(new FileSecretStore(Path.Combine(root, "secrets")));
        services.AddSingleton<INetworkStatus, AlwaysOnlineNetworkStatus>();
        services.AddSingleton<IAppInfo, ProcessAppInfo>();
        services.AddZenmerixDesktop(new ZenmerixDesktopOptions
        {
            DataDirectory = DataDirectory,
            ServerBaseUrl = new Uri("http://127.0.0.1/"),
            EncryptDatabase = true,
            UseMigrations = true,
            PrimaryHttpHandlerFactory = server is null ? null : server.CreateHandler,
        });
        _services = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true });
    }

    public string Root { get; }

    public StandInServer? Server { get; }

    public string DataDirectory => Path.Combine(Root, "data");

    public IServiceProvider Services => _services;

    public AppStartupState Startup => Get<AppStartupState>();

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>A till on <paramref name="root"/> (a new temporary folder when null), not yet started.</summary>
    public static TillHost Create(string? root = null, StandInServer? server = null, Action<IServiceCollection>? configure = null) =>
        new(root ?? Directory.CreateTempSubdirectory("zenmerix-till-").FullName, server, configure);

    /// <summary>Creates and starts a till; start-up failures are left in <see cref="Startup"/>.</summary>
    public static async Task<TillHost> StartAsync(string? root = null, StandInServer? server = null, Action<IServiceCollection>? configure = null)
    {
        var till = Create(root, server, configure);
        await till.Get<DesktopLifecycle>().StartAsync();
        return till;
    }

    /// <summary>
    /// A till with a stand-in server of its own, enrolled with the first business and with
    /// <paramref name="email"/> signed in through the till's own services.
    /// </summary>
    public static async Task<TillHost> EnrolledAsync(string email = "amina@harbour.test", string password = "Amina#123",
        Action<IServiceCollection>? configure = null)
    {
        var till = await StartAsync(server: new StandInServer(), configure: configure);
        till._ownsServer = true;
        await TillScreens.EnrollAndSignInAsync(till, email, password);
        return till;
    }

    /// <summary>Applies one pull page to the handler for <paramref name="entity"/>, as the pull engine does.</summary>
    public Task ApplyAsync(string entity, long generation, params EntityChange[] changes) =>
        Get<ILocalDatabase>().WriteAsync(async scope =>
        {
            await _services.GetServices<ISyncEntityHandler>().Single(h => h.Entity == entity)
                .ApplyAsync(changes, generation, scope, default);
            return true;
        });

    /// <summary>Prunes every handler after a complete snapshot of <paramref name="generation"/>.</summary>
    public Task PruneAsync(long generation) =>
        Get<ILocalDatabase>().WriteAsync(async scope =>
        {
            foreach (var handler in _services.GetServices<ISyncEntityHandler>()) await handler.PruneAsync(generation, scope, default);
            return true;
        });

    public static EntityChange Upsert(string entity, object id, object dto) =>
        new() { Entity = entity, Id = id.ToString()!, Op = ChangeOps.Upsert, DataJson = SyncJson.Serialize(dto) };

    public static EntityChange Delete(string entity, long id) => new() { Entity = entity, Id = id.ToString(), Op = ChangeOps.Delete };

    /// <summary>Stops the till and releases it, keeping its folder for a second start.</summary>
    public async Task StopAsync()
    {
        if (_stopped) return;
        _stopped = true;
        await Get<DesktopLifecycle>().StopAsync();
        await _services.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        if (_ownsServer) await Server!.DisposeAsync();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// The stand-in company server (stubs/Zenmerix.Server) in process. Setting <see cref="Offline"/>
/// makes every call fail as a dropped connection does.
/// </summary>
public sealed class StandInServer : WebApplicationFactory<ServerState>
{
    public bool Offline { get; set; }

    public HttpMessageHandler CreateHandler() => new Switch(this, Server.CreateHandler());

    private sealed class Switch(StandInServer owner, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            owner.Offline
                ? throw new HttpRequestException("Connection refused (stand-in server is offline).")
                : base.SendAsync(request, ct);
    }
}
