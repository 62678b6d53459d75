namespace Zenmerix.Desktop.Application.Updates;

/// <summary>
/// The seam over the update framework's <c>UpdateManager</c>. When
/// <see cref="IsSupported"/> is false, updates are unavailable.
/// </summary>
public interface IUpdateEngine
{
    bool IsSupported { get; }
    string CurrentVersion { get; }
    string Channel { get; }
    /// <summary>
    /// The result is nullable; null means no version string was returned.
    /// </summary>
    Task<string?> CheckAsync(CancellationToken ct);
    Task DownloadAsync(Action<int> progress, CancellationToken ct);
    /// <summary>
    /// Applies the update and restarts the app, so save pending work before calling.
    /// </summary>
    Task ApplyAndRestartAsync(CancellationToken ct);
    /// <summary>The version of a found update, if any.</summary>
    string? PendingVersion { get; }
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
