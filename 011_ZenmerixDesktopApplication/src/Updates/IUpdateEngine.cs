namespace Zenmerix.Desktop.Application.Updates;

public interface IUpdateEngine
{
    bool IsSupported { get; }
    string CurrentVersion { get; }
    string Channel { get; }
    Task<string?> CheckAsync(CancellationToken ct);
    Task DownloadAsync(Action<int> progress, CancellationToken ct);
    Task ApplyAndRestartAsync(CancellationToken ct);
    string? PendingVersion { get; }
}

public enum AppUpdateState
{
    UpToDate,
    Checking,
    UpdateAvailable,
    Downloading,
    ReadyToRestart,
    Error,
}

public sealed record AppUpdateStatus(
    AppUpdateState State,
    string CurrentVersion,
    string Channel,
    string? AvailableVersion,
    int? DownloadPercent,
    DateTime? LastCheckedUtc,
    string? LastError)
{
    /// <summary>
    /// True only in the ReadyToRestart state; every other state, Error included, gives false.
    /// </summary>
    public bool IsReadyToRestart => State == AppUpdateState.ReadyToRestart;
}

/// <summary>No-op update engine used when updates are not supported.</summary>
public sealed class DisabledUpdateEngine(string currentVersion, string channel = "dev") : IUpdateEngine
{
    public bool IsSupported => false;
    public string CurrentVersion { get; } = currentVersion;
    public string Channel { get; } = channel;
    public string? PendingVersion => null;

    /// <summary>
    /// Always returns null and does no work, so this engine never reports a pending or available
    /// version.
    /// </summary>
    public Task<string?> CheckAsync(CancellationToken ct) => Task.FromResult<string?>(null);
    /// <summary>
    /// Returns at once without invoking the progress callback, so callers never get percentage
    /// updates.
    /// </summary>
    public Task DownloadAsync(Action<int> progress, CancellationToken ct) => Task.CompletedTask;
    public Task ApplyAndRestartAsync(CancellationToken ct) => Task.CompletedTask;
}
