// Stand-in for the MAUI host and its BlazorWebView, for machines without MAUI: an ASP.NET
// Core Blazor Server app that registers the platform stand-ins, composes the till exactly as
// MauiProgram does, renders Routes and runs DesktopLifecycle. Not part of the product.
using Zenmerix.Desktop.Composition;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Maui.Services;
using Zenmerix.Desktop.UI.Shell;
using Zenmerix.Desktop.WebHost;
using Zenmerix.Desktop.WebHost.Components;

var builder = WebApplication.CreateBuilder(args);
// Serves the Razor libraries' _content/ files when run from the build output.
builder.WebHost.UseStaticWebAssets();
builder.Logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);

// Settings: Zenmerix:DataDirectory, Zenmerix:SecretsDirectory (default: beside the data folder,
// never inside it) and Zenmerix:ServerBaseUrl.
var config = builder.Configuration.GetSection("Zenmerix");
var paths = new WebHostAppPaths(config["DataDirectory"] ?? Path.Combine(Environment.CurrentDirectory, "zenmerix-data"));
var secrets = config["SecretsDirectory"] ?? paths.DataDirectory.TrimEnd(Path.DirectorySeparatorChar) + ".secrets";
var serverBaseUrl = config["ServerBaseUrl"] is { Length: > 0 } url ? new Uri(url) : ZenmerixDesktopOptions.DefaultServerBaseUrl;

builder.Services.AddSingleton<IAppPaths>(paths);
builder.Services.AddSingleton<ISecretStore>(new FileSecretStore(secrets));
builder.Services.AddSingleton<INetworkStatus, AlwaysOnlineNetworkStatus>();
builder.Services.AddSingleton<IAppInfo, ProcessAppInfo>();
// No IUpdateEngine: Infrastructure falls back to DisabledUpdateEngine (MauiProgram registers Velopack's).

builder.Services.AddZenmerixDesktop(new ZenmerixDesktopOptions
{
    DataDirectory = paths.DataDirectory,
    ServerBaseUrl = serverBaseUrl,
    EncryptDatabase = true,
    UseMigrations = true,
});

builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(DesktopModules.Create()
        .Select(m => m.UiAssembly)
        .Append(typeof(AppStartupState).Assembly)
        .OfType<System.Reflection.Assembly>()
        .Distinct()
        .ToArray());

var lifecycle = app.Services.GetRequiredService<DesktopLifecycle>();
app.Lifetime.ApplicationStarted.Register(() => Task.Run(async () =>
{
    await lifecycle.StartAsync();
    if (SmokeTest.ResultPath is { } path)
    {
        SmokeTest.ReportAndQuit(app.Services.GetRequiredService<AppStartupState>(), path);
    }
}));
app.Lifetime.ApplicationStopping.Register(() => Task.Run(() => lifecycle.StopAsync()).Wait(TimeSpan.FromSeconds(12)));

app.Run();
