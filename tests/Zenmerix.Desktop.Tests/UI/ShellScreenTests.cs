/*
 * Renders real shell screens with bUnit on an enrolled till backed by the in-process server. One
 * test checks the diagnostics page after one rejected sale and one unsent sale. The other checks
 * the idle lock, driven by a fake clock.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Pos.Domain;
using Zenmerix.Desktop.Tests.Identity;
using Zenmerix.Desktop.Tests.TestSupport;
using Zenmerix.Desktop.UI.Pages;
using Zenmerix.Desktop.UI.Shell;
using static Zenmerix.Desktop.Tests.Sync.SyncEngineTests;

namespace Zenmerix.Desktop.Tests.UI;

/// <summary>The diagnostics page and the idle lock, rendered by bUnit on the joined till.</summary>
public sealed class ShellScreenTests
{
    [Fact]
    public async Task Diagnostics_page_shows_the_till_its_waiting_rejected_and_recent_operations_and_updates()
    {
        await using var till = await TillHost.EnrolledAsync();
        var sync = till.Get<ISyncCoordinator>();
        // The server does not know item 999, so this sale is sent and then rejected as
        // unknown_item, while the sync still reports success.
        await SellAsync(till, new CartItem(999, "Unlisted", "X", 5m, 1m, 0m, false));
        Assert.True(await sync.SyncNowAsync());
        // Taking the server offline leaves the next sale waiting, so the page should show one
        // waiting and one rejected operation.
        till.Server!.Offline = true;
        await SellAsync(till, Milk);
        Assert.False(await sync.SyncNowAsync());
        using var ui = TillScreens.For(till);

        var page = ui.Render<DiagnosticsPage>();

        // Finds the dt whose text matches exactly and reads the element after it. WaitForAssertion
        // retries because the page fills in its data after it loads.
        string Field(string term) => page.FindAll("section.diag-card dl dt").First(d => d.TextContent == term).NextElementSibling!.TextContent;
        page.WaitForAssertion(() => Assert.Equal(("T01", "1", "1"), (Field("Device code"), Field("Waiting to send"), Field("Rejected"))));
        Assert.Contains("unknown_item", page.Find("section.diag-section table[aria-label='Rejected operations']").TextContent);
        var recent = page.FindAll("section.diag-section table[aria-label='Recent operations'] tbody tr").Select(r => r.TextContent).ToList();
        Assert.Equal(2, recent.Count);
        // The pending sale was made last and is listed first.
        Assert.Contains("Sale", recent[0]);
        Assert.Contains("Pending", recent[0]);
        Assert.Equal("Automatic updates are off in this build", page.Find("section.diag-card dl [data-testid=diag-update-status]").TextContent);
    }

    [Fact]
    public async Task Idle_till_warns_before_the_timeout_then_locks_the_session()
    {
        await using var till = await TillHost.EnrolledAsync();
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        using var ui = TillScreens.For(till);
        // This is registered before the shell renders, so the idle timer uses the fake clock.
        ui.Services.AddSingleton<TimeProvider>(time);
        var shell = ui.Shell();
        shell.WaitForAssertion(() => shell.Find("button[aria-label='Lock the till']"), TimeSpan.FromSeconds(10));

        // Advancing to the timeout minus the warning enters the warning window without locking.
        time.Advance(IdleLockTimer.DefaultTimeout - IdleLockTimer.DefaultWarning);
        shell.WaitForText("Locking soon");
        Assert.False(till.Get<ICurrentSession>().IsLocked);
        time.Advance(IdleLockTimer.DefaultWarning);

        // The rest of the warning reaches the timeout, which locks the session and shows the
        // sign-in screen.
        shell.WaitForTitle("Who's selling?");
        Assert.True(till.Get<ICurrentSession>().IsLocked);
    }
}
