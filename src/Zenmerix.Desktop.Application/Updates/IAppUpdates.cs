namespace Zenmerix.Desktop.Application.Updates;

/// <summary>
/// App self-update. The shell owns only the UI around this service.
/// </summary>
public interface IAppUpdates
{
    /// <summary>
    /// Reads NotSupported when updates are unavailable; the methods are then no-ops.
    /// </summary>
    AppUpdateStatus Status { get; }

    event EventHandler<AppUpdateStatus>? StatusChanged;

    /// <summary>Checks for an update now.</summary>
    Task<AppUpdateStatus> CheckNowAsync(CancellationToken ct = default);

    /// <summary>Applies the pending update and restarts; returns whether it did.</summary>
    Task<bool> RestartToUpdateAsync(CancellationToken ct = default);
}
