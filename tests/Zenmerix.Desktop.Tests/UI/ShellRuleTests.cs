/*
 * Checks the shell's standalone rules without starting a till: which ShellStage the gates pick,
 * how sidebar entries are filtered and enabled, the idle timer's phases on a fake clock, how the
 * enrollment wizard parses server addresses, and the wrong-PIN message text. Each test passes its
 * inputs to one type and compares a single result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.UI.Screens;
using Zenmerix.Desktop.UI.Shell;

namespace Zenmerix.Desktop.Tests.UI;

public class ShellRuleTests
{
    /// <summary>
    /// The rows give the precedence. A failure wins once ready. Not ready gives Starting even for a
    /// revoked device. Revocation beats a lock. A NotEnrolled device gives Enrollment even with
    /// enrolled true. A lock gives Locked even with no cashier. ModuleDisabled with a cashier still
    /// reaches Ready.
    /// </summary>
    [Theory]
    [InlineData(true, true, DeviceLifecycleState.Active, true, false, true, ShellStage.StartupFailed)]
    [InlineData(false, false, DeviceLifecycleState.Revoked, true, false, true, ShellStage.Starting)]
    [InlineData(true, false, DeviceLifecycleState.Revoked, true, true, true, ShellStage.Revoked)]
    [InlineData(true, false, DeviceLifecycleState.NotEnrolled, true, true, true, ShellStage.Enrollment)]
    [InlineData(true, false, DeviceLifecycleState.Active, true, true, false, ShellStage.Locked)]
    [InlineData(true, false, DeviceLifecycleState.ModuleDisabled, true, false, true, ShellStage.Ready)]
    [InlineData(true, false, DeviceLifecycleState.Active, true, false, false, ShellStage.SignIn)]
    public void Stage_follows_the_gate_precedence(bool ready, bool failed, DeviceLifecycleState device,
        bool enrolled, bool locked, bool cashier, ShellStage expected) =>
        Assert.Equal(expected, ShellStageResolver.Resolve(ready, failed, device, enrolled, locked, cashier));

    [Theory]
    [InlineData(true, true, "Sell:on Reports:on Diagnostics:on")]
    [InlineData(false, true, "Sell:on Reports:off Diagnostics:on")]
    [InlineData(true, false, "Reports:on Diagnostics:on")]
    public void Navigation_hides_entries_without_the_permission_and_disables_server_ones_offline(
        bool online, bool signedIn, string expected)
    {
        // The entries are given out of order, and the expected strings put Sell (10) ahead of
        // Reports (20). Admin needs Administer, which no row grants, so it never appears. Reports
        // needs no permission and shows even when signed out.
        var module = new NavOnlyModule(
            new NavEntry("t.reports", "Reports", "/reports", "box", null, 20, AvailableOffline: false),
            new NavEntry("t.sell", "Sell", "/sell", "cart", "Item Cart", 10),
            new NavEntry("t.admin", "Admin", "/admin", "key", "Administer", 5));
        // The cashier holds only Item Cart. With no cashier, Sell is dropped outright rather than
        // shown disabled.
        var cashier = signedIn
            ? new CashierSession("u1", "Ann Lee", null, new HashSet<string> { "Item Cart" }, AuthMethod.PasswordOnline, DateTime.UtcNow, DateTime.UtcNow)
            : null;

        var items = NavItems.Build([module], cashier, online);

        Assert.Equal(expected, string.Join(" ", items.Select(i => i.Entry.Title + (i.Enabled ? ":on" : ":off"))));
        // An entry is enabled exactly when it has no disabled reason, so an offline server-only
        // entry always carries an explanation.
        Assert.All(items, i => Assert.Equal(i.Enabled, i.DisabledReason is null));
    }

    [Theory]
    [InlineData(0, IdlePhase.Active, 180)]
    [InlineData(170, IdlePhase.Warning, 10)]
    [InlineData(180, IdlePhase.Lock, 0)]
    public void Idle_timer_warns_in_the_last_ten_seconds_and_locks_at_the_timeout(double idleSeconds, IdlePhase phase, int secondsLeft)
    {
        // The timer reads this fake clock, so advancing it stands in for idle time. The rows imply
        // a 180 second timeout with a 10 second warning: 170 s idle leaves 10 s in Warning.
        var time = new FakeTimeProvider();
        var timer = new IdleLockTimer(time);

        time.Advance(TimeSpan.FromSeconds(idleSeconds));

        Assert.Equal(new IdleEvaluation(phase, secondsLeft), timer.Evaluate());
        timer.Activity();
        Assert.Equal(IdlePhase.Active, timer.Evaluate().Phase);
    }

    /// <summary>
    /// A bare host gains https and a trailing slash. Surrounding spaces and the query are dropped,
    /// and the path gets a trailing slash. Ftp and empty text yield null.
    /// </summary>
    [Theory]
    [InlineData("erp.example.com", "https://erp.example.com/")]
    [InlineData(" http://10.0.0.5:8080/api?x=1 ", "http://10.0.0.5:8080/api/")]
    [InlineData("ftp://erp.example.com", null)]
    [InlineData("", null)]
    public void Wizard_server_address_gets_https_and_a_trailing_slash_and_refuses_other_schemes(string text, string? expected) =>
        Assert.Equal(expected, EnrollmentWizard.ParseServer(text)?.ToString());

    /// <summary>
    /// The field key matches regardless of case, a count of 1 takes the singular, and a non-numeric
    /// value falls back to a plain retry message.
    /// </summary>
    [Theory]
    [InlineData("attemptsRemaining", "2", "Wrong PIN — 2 attempts left")]
    [InlineData("AttemptsRemaining", "1", "Wrong PIN — 1 attempt left")]
    [InlineData("attemptsRemaining", "two", "Wrong PIN — try again")]
    public void Invalid_pin_message_counts_the_attempts_remaining(string key, string value, string expected) =>
        Assert.Equal(expected, AuthMessages.For(new Error("invalid_pin", "x") { Fields = new Dictionary<string, string> { [key] = value } }));

    /// <summary>A module that contributes only sidebar entries.</summary>
    private sealed class NavOnlyModule(params NavEntry[] entries) : IDesktopModule
    {
        public string Name => "test";
        public string DisplayName => "Test";
        public string TablePrefix => "test_";
        public IReadOnlyList<NavEntry> Navigation => entries;
        public void ConfigureServices(IServiceCollection services) { }
        public void ConfigureModel(ModelBuilder modelBuilder) { }
    }
}
