using Zenmerix.Desktop.Application.Updates;
using Zenmerix.Desktop.Infrastructure.Hosting;

namespace Zenmerix.Desktop.Infrastructure.Updates;

/// <summary>
/// Checks for an update when the app starts and then every <see cref="Interval"/>, so a found
/// update is downloaded and waiting for the operator's restart. Ends at once when updates are
/// not supported.
/// </summary>
public sealed class UpdateCheckService : IDesktopBackgroundService
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(4);

    private readonly IAppUpdates _updates;
    private readonly TimeProvider _time;

    public UpdateCheckService(IAppUpdates updates, TimeProvider time)
    {
        _updates = updates;
        _time = time;
    }

    public string Name => "App updates";

    public async Task RunAsync(CancellationToken ct)
    {
        if (_updates.Status.State == AppUpdateState.NotSupported)
        {
            return;
        }

        using var timer = new PeriodicTimer(Interval, _time);
        do
        {
            // Never throws for a failed check: the failure stays in the status until the next tick.
            await _updates.CheckNowAsync(ct);
        }
        while (await timer.WaitForNextTickAsync(ct));
    }
}
