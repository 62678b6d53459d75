using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Zenmerix.Desktop.UI.Shell;

/// <summary>Registers the shell's presentation-orchestration state. The device/session
/// contracts it decides over are registered by their owners — the desktop host and the
/// core seam — never here.</summary>
public static class ShellServiceCollectionExtensions
{
    public static IServiceCollection AddZenmerixDesktopShell(this IServiceCollection services)
    {
        // TryAdd lets any TimeProvider or state the host registered first win.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<AppStartupState>();
        // Scoped, so the container disposes it with its scope, unhooking it from the shared
        // singleton startup events.
        services.TryAddScoped<ShellState>();
        return services;
    }
}
