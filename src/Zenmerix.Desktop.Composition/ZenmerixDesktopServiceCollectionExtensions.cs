/*
 * Registers the desktop into a service collection. It validates the options and maps them onto
 * infrastructure options. It then lets each module add its own services and registers the module
 * itself, and finally adds the outbox reader, the shell and DesktopLifecycle.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Infrastructure;
using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.Composition;

public static class ZenmerixDesktopServiceCollectionExtensions
{
    /// <summary>
    /// Register the whole desktop (infrastructure + every module + shell).
    /// </summary>
    public static IServiceCollection AddZenmerixDesktop(this IServiceCollection services, ZenmerixDesktopOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        // Checked before any registration, so an invalid directory leaves the collection
        // unchanged.
        if (string.IsNullOrWhiteSpace(options.DataDirectory))
        {
            throw new ArgumentException("ZenmerixDesktopOptions.DataDirectory is required.", nameof(options));
        }

        // MigrationsAssembly always comes from the composition assembly's name, never from the
        // caller.
        services.AddDesktopInfrastructure(new DesktopInfrastructureOptions
        {
            ServerBaseUrl = options.ServerBaseUrl,
            DataDirectory = options.DataDirectory,
            EncryptDatabase = options.EncryptDatabase,
            UseMigrations = options.UseMigrations,
            MigrationsAssembly = ZenmerixDesktopOptions.MigrationsAssembly,
            HeartbeatIntervalOverride = options.HeartbeatIntervalOverride,
            PrimaryHttpHandlerFactory = options.PrimaryHttpHandlerFactory,
        });

        services.AddDesktopModules(DesktopModules.Create());

        // TryAdd keeps any IOutboxReader that a module registered above, so LocalOutboxReader is
        // only a fallback.
        services.TryAddSingleton<IOutboxReader, LocalOutboxReader>();

        services.AddZenmerixDesktopShell();
        services.TryAddSingleton<DesktopLifecycle>();

        return services;
    }

    public static IServiceCollection AddDesktopModules(this IServiceCollection services, IEnumerable<IDesktopModule> modules)
    {
        foreach (var module in modules)
        {
            module.ConfigureServices(services);
            // The module is registered as IDesktopModule with a plain Add, so calling this twice
            // registers duplicates.
            services.AddSingleton(module);
        }

        return services;
    }
}
