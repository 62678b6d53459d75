using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Identity;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.Tests.TestSupport;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Tests.Identity;

/// <summary>Enrollment, sign-in, lock and PIN unlock, sign-out and revocation through the joined till.</summary>
public sealed class IdentityTests
{
    [Fact]
    public async Task Wizard_enrolls_with_the_chosen_business_then_the_sign_in_screen_signs_a_cashier_in()
    {
        await using var server = new StandInServer();
        await using var till = await TillHost.StartAsync(server: server);
        using var ui = TillScreens.For(till);
        var shell = ui.Shell();

        shell.WaitForTitle("Connect to your ZENMERIX server");
        // The connect form is submitted as it stands, and owner credentials are filled in on the
        // next step.
        shell.Find("form").Submit();
        shell.Fill("owner@example.test", "Owner#123");
        shell.WaitForTitle("Which business is this till for?");
        // Picks the business whose radio value is 2; the same value later appears as the device's
        // tenant id.
        shell.FindAll("input[type=radio]").Single(r => r.GetAttribute("value") == "2").Change(true);
        shell.Find("form").Submit();
        shell.WaitForTitle("This till is T01");
        Assert.Contains("Hilltop Hardware", shell.Markup);
        shell.Button("Continue to sign in").Click();
        shell.WaitForTitle("Sign in to sell");

        var device = till.Get<IDeviceContext>();
        // Enrollment leaves the till with its device code, the chosen tenant, and an Active
        // status.
        Assert.Equal((true, "T01", "2"), (device.IsEnrolled, device.DeviceCode, device.TenantId));
        Assert.Equal(DeviceLifecycleState.Active, till.Get<IDeviceStatus>().State);
        // The stored device secret parses as a credential whose id equals the device id.
        Assert.True(SyncProtocol.TryParseDeviceCredential(await till.Get<ISecretStore>().GetAsync(SecretKeys.DeviceSecret), out var id, out _));
        Assert.Equal(device.DeviceId, id);

        // A wrong password is refused first, then a user of another business gets its own message,
        // before a user of the chosen business signs in online.
        shell.Fill("hana@hilltop.test", "wrong");
        shell.WaitForText("Wrong email or password.");
        shell.Fill("amina@harbour.test", "Amina#123");
        shell.WaitForText("belong to the business this till is registered to");
        shell.Fill("hana@hilltop.test", "Hana#123");
        // Waits up to ten seconds for the sign-out button, which appears once a session exists.
        shell.WaitForAssertion(() => Assert.NotNull(shell.Find("button[aria-label='Sign out']")), TimeSpan.FromSeconds(10));
        Assert.Equal(("u-hana", AuthMethod.PasswordOnline), (till.Get<ICurrentSession>().Current?.UserId, till.Get<ICurrentSession>().Current?.Method));
    }

    [Fact]
    public async Task Password_sign_in_goes_offline_only_for_someone_known_here_and_only_within_the_window()
    {
        // ShiftedClock replaces the host's TimeProvider, so setting Offset moves the till's time
        // forward.
        var time = new ShiftedClock();
        await using var server = new StandInServer();
        await using var till = await TillHost.StartAsync(server: server, configure: s => s.AddSingleton<TimeProvider>(time));
        var auth = till.Get<IAuthService>();
        // Before enrollment, even valid credentials are refused with DeviceNotEnrolled.
        Assert.Equal(AuthErrorCodes.DeviceNotEnrolled, (await auth.SignInWithPasswordAsync("amina@harbour.test", "Amina#123")).Error?.Code);
        await TillScreens.EnrollAndSignInAsync(till);
        // A user who is not a cashier is refused with NotACashier.
        Assert.Equal(AuthErrorCodes.NotACashier, (await auth.SignInWithPasswordAsync("dan@harbour.test", "Dan#123")).Error?.Code);
        await auth.SignOutAsync();
        Assert.Null(till.Get<ICurrentSession>().Current);

        server.Offline = true;
        // Offline password sign-in still works 167 hours after the online sign-in and is expired
        // at 169 hours.
        time.Offset = TimeSpan.FromHours(167);
        // The email is matched after trimming and ignoring case.
        var offline = await auth.SignInWithPasswordAsync(" Amina@Harbour.test ", "Amina#123");
        Assert.Equal(AuthMethod.PasswordOffline, offline.Value.Method);
        // Offline, a known user with the wrong password gets InvalidCredentials, while a user who
        // has never signed in on this till gets OfflineNotAvailable.
        Assert.Equal(AuthErrorCodes.InvalidCredentials, (await auth.SignInWithPasswordAsync("amina@harbour.test", "Brian#123")).Error?.Code);
        Assert.Equal(AuthErrorCodes.OfflineNotAvailable, (await auth.SignInWithPasswordAsync("brian@harbour.test", "Brian#123")).Error?.Code);
        time.Offset = TimeSpan.FromHours(169);
        Assert.Equal(AuthErrorCodes.OfflineExpired, (await auth.SignInWithPasswordAsync("amina@harbour.test", "Amina#123")).Error?.Code);

        server.Offline = false;
        // Back online, the same user whose offline window expired signs in online again.
        Assert.Equal(AuthMethod.PasswordOnline, (await auth.SignInWithPasswordAsync("amina@harbour.test", "Amina#123")).Value.Method);
    }

    [Fact]
    public async Task Lock_screen_counts_wrong_pins_down_locks_out_unlocks_with_the_right_pin_and_signs_out()
    {
        await using var server = new StandInServer();
        await using var till = await TillHost.StartAsync(server: server);
        await TillScreens.EnrollAndSignInAsync(till);
        using var ui = TillScreens.For(till);
        var shell = ui.Shell();

        // The till is locked through the button and then through the service, and the signed-in
        // user stays in the session while it is locked.
        shell.Find("button[aria-label='Lock the till']").Click();
        await till.Get<IAuthService>().LockAsync();
        shell.WaitForTitle("Who's selling?");
        Assert.Contains("Amina Cashier, current", shell.Markup);
        Assert.Equal("u-amina", till.Get<ICurrentSession>().Current?.UserId);

        shell.Button("Brian Cashier").Click();
        // Four wrong PINs count the attempts left down from 4 to 1, and the fifth locks that
        // cashier out with a countdown.
        for (var left = 4; left >= 1; left--)
        {
            shell.EnterPin("9999");
            shell.WaitForText($"Wrong PIN — {left} attempt");
        }
        shell.EnterPin("9999");
        shell.WaitForAssertion(() => shell.Find("[data-testid=lockout-countdown]"), TimeSpan.FromSeconds(10));
        var brian = (await till.Get<IAuthService>().GetLockScreenCashiersAsync()).Single(c => c.UserId == "u-brian");
        // The lockout ends about 15 minutes from now, checked with a one-minute margin on each
        // side.
        Assert.InRange(brian.PinLockedUntilUtc!.Value, DateTime.UtcNow.AddMinutes(14), DateTime.UtcNow.AddMinutes(16));

        shell.Button("Back").Click();
        shell.Button("Amina Cashier").Click();
        shell.EnterPin("1234");
        // The PIN pad disappears once the till is unlocked, and the session is then unlocked with
        // the Pin method.
        shell.WaitForAssertion(() => Assert.Empty(shell.FindAll(".nx-pinpad")), TimeSpan.FromSeconds(10));
        Assert.Equal((false, AuthMethod.Pin), (till.Get<ICurrentSession>().IsLocked, till.Get<ICurrentSession>().Current!.Method));

        shell.Find("button[aria-label='Lock the till']").Click();
        shell.WaitForTitle("Who's selling?");
        // Choosing the password option on the lock screen ends the session.
        shell.Button("Use password instead").Click();
        shell.WaitForTitle("Sign in to sell");
        Assert.Null(till.Get<ICurrentSession>().Current);
    }

    [Fact]
    public async Task Offline_pin_works_only_after_an_online_one_and_repeated_failures_lock_it_until_a_password_sign_in()
    {
        var time = new ShiftedClock();
        await using var server = new StandInServer();
        await using var till = await TillHost.StartAsync(server: server, configure: s => s.AddSingleton<TimeProvider>(time));
        await TillScreens.EnrollAndSignInAsync(till);
        var auth = till.Get<IAuthService>();
        // Online, a cashier with a PIN unlocks, and a cashier without one gets PinNotSet.
        Assert.True((await auth.UnlockWithPinAsync("u-amina", "1234")).IsSuccess);
        Assert.Equal(AuthErrorCodes.PinNotSet, (await auth.UnlockWithPinAsync("u-carol", "1234")).Error?.Code);

        server.Offline = true;
        // Offline PIN unlock needs an earlier online PIN unlock on this till, so the cashier
        // without one is refused while the signed-in cashier still unlocks.
        Assert.Equal(AuthErrorCodes.OfflineNotAvailable, (await auth.UnlockWithPinAsync("u-brian", "4321")).Error?.Code);
        Assert.Equal(AuthMethod.Pin, (await auth.UnlockWithPinAsync("u-amina", "1234")).Value.Method);
        var cashiers = await auth.GetLockScreenCashiersAsync();
        // CanUsePinOffline in the lock-screen list reflects the same rule.
        Assert.Equal([true, false], cashiers.Where(c => c.UserId is "u-amina" or "u-brian").Select(c => c.CanUsePinOffline));

        async Task<Error?> Wrong() => (await auth.UnlockWithPinAsync("u-amina", "0000")).Error;
        for (var left = 4; left >= 1; left--)
        {
            var error = await Wrong();
            // The attempts left come back as a string under attemptsRemaining in the error's
            // Fields.
            Assert.Equal((AuthErrorCodes.InvalidPin, left.ToString()), (error?.Code, error?.Fields?["attemptsRemaining"]));
        }
        Assert.Equal(AuthErrorCodes.PinLocked, (await Wrong())?.Code);
        // While the cashier is locked out, even the right PIN is refused.
        Assert.Equal(AuthErrorCodes.PinLocked, (await auth.UnlockWithPinAsync("u-amina", "1234")).Error?.Code);
        // The first lockout lasts between 14 and 15 minutes from the shifted now.
        var lockedFor = Locked(await auth.GetLockScreenCashiersAsync()) - time.GetUtcNow().UtcDateTime;
        Assert.InRange(lockedFor!.Value, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(15));

        // Moving 16 minutes on ends that lockout. Four more misses follow, and the fifth locks
        // again, this time until DateTime.MaxValue.
        time.Offset = TimeSpan.FromMinutes(16);
        for (var i = 0; i < 4; i++) Assert.Equal(AuthErrorCodes.InvalidPin, (await Wrong())?.Code);
        Assert.Equal(AuthErrorCodes.PinLocked, (await Wrong())?.Code);
        Assert.Equal(DateTime.MaxValue, Locked(await auth.GetLockScreenCashiersAsync()));

        server.Offline = false;
        // An online password sign-in clears that open-ended lock.
        Assert.True((await auth.SignInWithPasswordAsync("amina@harbour.test", "Amina#123")).IsSuccess);
        Assert.Null(Locked(await auth.GetLockScreenCashiersAsync()));

        static DateTime? Locked(IReadOnlyList<LockScreenCashier> all) => all.Single(c => c.UserId == "u-amina").PinLockedUntilUtc;
    }

    [Fact]
    public async Task Revoked_till_exports_its_unsynced_operations_shows_where_and_can_be_set_up_again()
    {
        await using var server = new StandInServer();
        await using var till = await TillHost.StartAsync(server: server);
        await TillScreens.EnrollAndSignInAsync(till);
        using var ui = TillScreens.For(till);
        var shell = ui.Shell();

        server.Offline = true;
        // Offline, so the create stays unsynced in the outbox when the device is revoked.
        Assert.True((await till.Get<ICreateCustomer>().ExecuteAsync(new NewCustomer("Grace Offline", Phone: "+1 555 0199"))).IsSuccess);
        var revoke = await server.CreateClient().PostAsync($"admin/devices/{till.Get<IDeviceContext>().DeviceId}/revoke", null);
        revoke.EnsureSuccessStatusCode();
        server.Offline = false;

        // The next sign-in learns of the revocation, and the shell moves to the removed-till
        // screen.
        Assert.Equal(AuthErrorCodes.DeviceRevoked, (await till.Get<IAuthService>().SignInWithPasswordAsync("amina@harbour.test", "Amina#123")).Error?.Code);
        shell.WaitForTitle("This till was removed");
        var path = till.Get<IDeviceStatus>().UnsyncedExportPath;
        // The unsynced operations are exported under the data directory's exports folder, the
        // screen shows that path, and the file holds the operation type and the customer's name.
        Assert.StartsWith(Path.Combine(till.DataDirectory, "exports"), path);
        Assert.Contains(path!, shell.Markup);
        var export = await File.ReadAllTextAsync(path!);
        Assert.Contains("customer.create.v1", export);
        Assert.Contains("Grace Offline", export);

        // Setting up again clears the enrollment, the session and the device secret, but keeps the
        // customer created locally.
        shell.Button("Set up this till again").Click();
        shell.WaitForTitle("Connect to your ZENMERIX server");
        Assert.Equal((false, DeviceLifecycleState.NotEnrolled), (till.Get<IDeviceContext>().IsEnrolled, till.Get<IDeviceStatus>().State));
        Assert.Null(till.Get<ICurrentSession>().Current);
        Assert.Null(await till.Get<ISecretStore>().GetAsync(SecretKeys.DeviceSecret));
        Assert.Contains(await till.Get<ICustomerDirectory>().ListCreatedOnThisTillAsync(), c => c.Name == "Grace Offline");
    }
}
