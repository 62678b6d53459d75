using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Infrastructure.Persistence;

namespace Zenmerix.Desktop.Composition.Design;

/// <summary>Instancia i configura el <see cref="LocalDbContext"/> per a EF Core design-time (comandes `dotnet ef`).</summary>
internal sealed class LocalDbDesignTimeFactory : IDesignTimeDbContextFactory<LocalDbContext>
{
    public LocalDbContext CreateDbContext(string[] args)
    {
        var dataDir = Path.Combine(Path.GetTempPath(), "zenmerix-desktop-design");
        // CreateDirectory does nothing if the folder already exists, so repeated tool runs reuse
        // the same folder.
        Directory.CreateDirectory(dataDir);

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<ISecretStore, DesignSecretStore>();
        services.AddSingleton<IAppPaths>(new DesignPaths(dataDir));
        services.AddSingleton<INetworkStatus, DesignNetwork>();
        services.AddSingleton<IAppInfo, DesignAppInfo>();

        services.AddZenmerixDesktop(new ZenmerixDesktopOptions
        {
            DataDirectory = dataDir,
            EncryptDatabase = false,
            UseMigrations = true,
        });

        var provider = services.BuildServiceProvider();
        // The context comes from the registered IDbContextFactory, so it gets the same options the
        // app registers through AddZenmerixDesktop.
        return provider.GetRequiredService<IDbContextFactory<LocalDbContext>>().CreateDbContext();
    }

    private sealed class DesignSecretStore : ISecretStore
    {
        /// <summary>
        /// Every read returns null and writes are discarded, so nothing is kept between calls.
        /// </summary>
        public Task<string?> GetAsync(string key, CancellationToken ct = default) => Task.FromResult<string?>(null);
        public Task SetAsync(string key, string value, CancellationToken ct = default) => Task.CompletedTask;
        public Task RemoveAsync(string key, CancellationToken ct = default) => Task.CompletedTask;
    }

    private sealed record DesignPaths(string DataDirectory) : IAppPaths
    {
        /// <summary>
        /// Logs share the same temp folder as the data.
        /// </summary>
        public string LogsDirectory => DataDirectory;
    }

    private sealed class DesignNetwork : INetworkStatus
    {
        public bool IsNetworkAvailable => false;
        /// <summary>
        /// The accessors are empty, so handlers are never stored, the event never fires and the
        /// status stays offline.
        /// </summary>
        public event EventHandler<bool>? NetworkAvailabilityChanged { add { } remove { } }
    }

    private sealed class DesignAppInfo : IAppInfo
    {
        public string AppVersion => "0.0.0-design";
        public string Platform => "Linux";
        public string? OsVersion => null;
        public string? MachineName => "design";
    }
}
