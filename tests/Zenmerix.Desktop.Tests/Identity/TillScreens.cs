using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Identity;
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Tests.TestSupport;
using Zenmerix.Desktop.UI.Layout;
using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.Tests.Identity;

/// <summary>
/// The shell rendered by bUnit from the till's own services: the shell state over the till's
/// singletons, everything else from the till's provider.
/// </summary>
internal static class TillScreens
{
    public static BunitContext For(TillHost till)
    {
        var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.JSInterop.SetupModule("./_content/Zenmerix.Desktop.UI/shell.js");
        ui.Services.AddSingleton(till.Get<TimeProvider>());
        ui.Services.AddSingleton(till.Get<IEnumerable<IDesktopModule>>());
        // Pages that ask their IServiceProvider for it reach bUnit's own container, not the fallback.
        ui.Services.AddSingleton(till.Get<IOutboxReader>());
        ui.Services.AddSingleton(_ => new ShellState(till.Get<AppStartupState>(), till.Get<IDeviceContext>(),
            till.Get<ICurrentSession>(), till.Services));
        ui.Services.AddFallbackServiceProvider(till.Services);
        return ui;
    }

    public static IRenderedComponent<MainLayout> Shell(this BunitContext ui) => ui.Render<MainLayout>();

    public static string Title(this IRenderedComponent<MainLayout> shell) => shell.Find("h1").TextContent.Trim();

    public static void WaitForTitle(this IRenderedComponent<MainLayout> shell, string title) =>
        shell.WaitForAssertion(() => Assert.Contains(title, shell.Title()), TimeSpan.FromSeconds(10));

    public static void WaitForText(this IRenderedComponent<MainLayout> shell, string text) =>
        shell.WaitForAssertion(() => Assert.Contains(text, shell.Markup), TimeSpan.FromSeconds(10));

    public static IElement Button(this IRenderedComponent<MainLayout> shell, string text) =>
        shell.FindAll("button").First(b => b.TextContent.Contains(text));

    public static void Fill(this IRenderedComponent<MainLayout> shell, string email, string password)
    {
        shell.Find("input[type=email]").Input(email);
        shell.Find("input[type=password]").Input(password);
        shell.Find("form").Submit();
    }

    public static void EnterPin(this IRenderedComponent<MainLayout> shell, string pin)
    {
        shell.WaitForAssertion(() => Assert.Null(shell.Find(".nx-pinpad button").GetAttribute("disabled")), TimeSpan.FromSeconds(10));
        foreach (var digit in pin) shell.Find(".nx-pinpad").KeyDown(new KeyboardEventArgs { Key = digit.ToString() });
    }

    /// <summary>Enrolls with the first business's administrator and signs a cashier in, with the first pull done.</summary>
    public static async Task EnrollAndSignInAsync(TillHost till, string email = "amina@harbour.test", string password = "Amina#123")
    {
        var enrolled = await till.Get<IEnrollmentService>().EnrollAsync(new Uri("http://127.0.0.1/"),
            "admin@harbour.test", "Admin#123", "Front till", null);
        Assert.True(enrolled.IsSuccess, enrolled.Error?.Message);
        var signedIn = await till.Get<IAuthService>().SignInWithPasswordAsync(email, password);
        Assert.True(signedIn.IsSuccess, signedIn.Error?.Message);
        Assert.True(await till.Get<ISyncCoordinator>().SyncNowAsync());
    }
}

/// <summary>
/// The system clock moved by <see cref="Offset"/>: jumping hours ahead fires no timers on the way,
/// as advancing a fake clock would (once per period of every background loop).
/// </summary>
internal sealed class ShiftedClock : TimeProvider
{
    public TimeSpan Offset { get; set; }

    public override DateTimeOffset GetUtcNow() => System.GetUtcNow() + Offset;
}
