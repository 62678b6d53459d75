/*
 * Drives the app-update service through the desktop infrastructure, with a scripted engine in
 * place of a real updater. The tests cover the status events during check and download, a restart
 * that applies the update once, failures kept in LastError, the NotSupported path on the till, and
 * the background check on a fake clock.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Time.Testing;
using Zenmerix.Desktop.Application.Updates;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Infrastructure;
using Zenmerix.Desktop.Infrastructure.Hosting;
using Zenmerix.Desktop.Infrastructure.Updates;
using Zenmerix.Desktop.Tests.TestSupport;

namespace Zenmerix.Desktop.Tests.Updates;

public sealed class AppUpdatesTests
{
    /// <summary>The outside updater: finds <see cref="Version"/>, downloads in three reports.</summary>
    private sealed class FakeEngine : IUpdateEngine
    {
        /// <summary>
        /// A null Version means the feed has nothing newer, and PendingVersion mirrors it.
        /// </summary>
        public string? Version;
        public Exception? CheckFailure, DownloadFailure;
        public int Checks, Applied;
        public bool IsSupported => true;
        public string CurrentVersion => "1.0.0";
        public string Channel => "win";
        public string? PendingVersion => Version;

        public Task<string?> CheckAsync(CancellationToken ct)
        {
            Checks++;
            return CheckFailure is null ? Task.FromResult(Version) : Task.FromException<string?>(CheckFailure);
        }

        public Task DownloadAsync(Action<int> progress, CancellationToken ct)
        {
            if (DownloadFailure is not null) return Task.FromException(DownloadFailure);
            // This reports 40 twice, but the expected status sequence holds a single 40, so a
            // repeated percent raises no extra event.
            foreach (var percent in new[] { 40, 40, 100 }) progress(percent);
            return Task.CompletedTask;
        }

        public Task ApplyAndRestartAsync(CancellationToken ct) { Applied++; return Task.CompletedTask; }
    }

    private static IServiceProvider Compose(IUpdateEngine engine, TimeProvider? time = null)
    {
        // The scripted engine is registered ahead of the infrastructure. A time provider is added
        // only when a test drives the clock.
        var services = new ServiceCollection().AddSingleton(engine);
        if (time is not null) services.AddSingleton(time);
        return services.AddDesktopInfrastructure(new DesktopInfrastructureOptions
        {
            ServerBaseUrl = new Uri("http://127.0.0.1/"),
            DataDirectory = Path.GetTempPath(),
        }).BuildServiceProvider();
    }

    [Fact]
    public async Task A_found_update_is_downloaded_with_progress_and_the_restart_applies_it_once()
    {
        var engine = new FakeEngine { Version = "2.0.0" };
        var updates = Compose(engine).GetRequiredService<IAppUpdates>();
        var seen = new List<string>();
        updates.StatusChanged += (_, s) => seen.Add($"{s.State} {s.AvailableVersion} {s.DownloadPercent}");

        // Restarting before any update is ready does nothing and returns false.
        var notYet = await updates.RestartToUpdateAsync();
        var status = await updates.CheckNowAsync();

        Assert.False(notYet);
        // The Checking entry has a blank version and percent, and downloading starts at 0 before
        // the engine's reports arrive.
        Assert.Equal(["Checking  ", "Downloading 2.0.0 0", "Downloading 2.0.0 40", "Downloading 2.0.0 100", "ReadyToRestart 2.0.0 100"], seen);
        Assert.True(status.IsReadyToRestart);
        // Once the update is ready to restart, a further check does not call the engine again, so
        // Checks stays at 1.
        await updates.CheckNowAsync();
        Assert.Equal(1, engine.Checks);
        Assert.True(await updates.RestartToUpdateAsync());
        // The update is applied only once, and a second restart returns false.
        Assert.False(await updates.RestartToUpdateAsync());
        Assert.Equal(1, engine.Applied);
    }

    [Fact]
    public async Task A_failed_check_or_download_is_kept_in_LastError_and_leaves_the_last_good_state()
    {
        var engine = new FakeEngine { CheckFailure = new HttpRequestException("feed unreachable") };
        var updates = Compose(engine).GetRequiredService<IAppUpdates>();

        var failed = await updates.CheckNowAsync();
        engine.CheckFailure = null;
        var upToDate = await updates.CheckNowAsync();
        engine.Version = "2.0.0";
        engine.DownloadFailure = new IOException("disk full");
        var failedDownload = await updates.CheckNowAsync();

        // A failed check stays Idle and leaves LastCheckedUtc unset. The next successful check
        // clears the error and stamps the time.
        Assert.Equal((AppUpdateState.Idle, "feed unreachable", null), (failed.State, failed.LastError, failed.LastCheckedUtc));
        Assert.Equal((AppUpdateState.UpToDate, null), (upToDate.State, upToDate.LastError));
        Assert.NotNull(upToDate.LastCheckedUtc);
        // A failed download falls back to the last good UpToDate state with no available version
        // and keeps only the error.
        Assert.Equal((AppUpdateState.UpToDate, null, "disk full"), (failedDownload.State, failedDownload.AvailableVersion, failedDownload.LastError));
        Assert.False(await updates.RestartToUpdateAsync());
        Assert.Equal(0, engine.Applied);
    }

    [Fact]
    public async Task On_the_till_without_an_updater_updates_read_NotSupported_and_nothing_runs()
    {
        // The till is only created, never started, yet the status already reads NotSupported and
        // takes its version from IAppInfo.
        await using var till = TillHost.Create();
        var updates = till.Get<IAppUpdates>();
        var changes = 0;
        updates.StatusChanged += (_, _) => changes++;

        var status = await updates.CheckNowAsync();
        var restarted = await updates.RestartToUpdateAsync();
        var checker = till.Services.GetServices<IDesktopBackgroundService>().OfType<UpdateCheckService>().Single();
        // On this till the background checker hands back a completed task at once instead of
        // looping.
        var run = checker.RunAsync(CancellationToken.None);

        Assert.Equal((AppUpdateState.NotSupported, till.Get<IAppInfo>().AppVersion), (status.State, status.CurrentVersion));
        Assert.False(restarted);
        Assert.Equal(0, changes);
        Assert.True(run.IsCompletedSuccessfully);
    }

    [Fact]
    public async Task The_background_check_runs_at_start_and_on_each_interval()
    {
        var engine = new FakeEngine();
        var time = new FakeTimeProvider();
        var updates = Compose(engine, time).GetRequiredService<IAppUpdates>();
        using var stop = new CancellationTokenSource();

        // The first check runs before RunAsync first returns, so Checks is already 1. Advancing
        // one Interval triggers the second check, which may run on another thread, hence the spin
        // wait.
        var run = new UpdateCheckService(updates, time).RunAsync(stop.Token);
        var atStart = engine.Checks;
        time.Advance(UpdateCheckService.Interval);
        SpinWait.SpinUntil(() => engine.Checks == 2, TimeSpan.FromSeconds(5));
        await stop.CancelAsync();

        Assert.Equal((1, 2), (atStart, engine.Checks));
        Assert.Equal(AppUpdateState.UpToDate, updates.Status.State);
        // Cancelling the token ends the loop with an OperationCanceledException rather than a
        // normal completion.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }
}
