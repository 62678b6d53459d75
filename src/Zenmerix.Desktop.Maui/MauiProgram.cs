/*
 * Builds the MAUI app. It registers App as the application, adds the Blazor WebView, and registers
 * platform singletons for paths, secrets, network status, app info, build info and updates. It
 * then adds the Zenmerix desktop services, configured with the data directory from those paths.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;
using Zenmerix.Desktop.Application.Updates;
using Zenmerix.Desktop.Composition;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Maui.Services;

namespace Zenmerix.Desktop.Maui;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>();
        builder.Services.AddMauiBlazorWebView();

        // One instance is both registered as IAppPaths and used for DataDirectory below, so both
        // read the same location.
        var paths = new MauiAppPaths();
        builder.Services.AddSingleton<IAppPaths>(paths);
        builder.Services.AddSingleton<ISecretStore, MauiSecretStore>();
        builder.Services.AddSingleton<INetworkStatus, MauiNetworkStatus>();
        builder.Services.AddSingleton<IAppInfo, MauiAppInfo>();
        builder.Services.AddSingleton(BuildInfo.Current);

        builder.Services.AddSingleton<IUpdateEngine, VelopackUpdateEngine>();

        builder.Services.AddZenmerixDesktop(new ZenmerixDesktopOptions
        {
            DataDirectory = paths.DataDirectory,
            ServerBaseUrl = ZenmerixDesktopOptions.DefaultServerBaseUrl,
            EncryptDatabase = true,
            UseMigrations = true,
        });

        return builder.Build();
    }
}
