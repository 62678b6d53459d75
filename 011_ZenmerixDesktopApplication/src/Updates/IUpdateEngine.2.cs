namespace Zenmerix.Desktop.Application.Updates;

/// <summary>
/// The seam over the update framework's <c>UpdateManager</c> (PLAN-11 §6.7). When
/// <see cref="IsSupported"/> is false, updates are unavailable.
/// </summary>
public interface IUpdateEngine
{
    bool IsSupported { get; }

    string CurrentVersion { get; }

    string Channel { get; }

    /// <summary>The version of a found update, if any.</summary>
    string? PendingVersion { get; }

    /// <summary>
    /// The result is nullable; null means no version string was returned.
    /// </summary>
    Task<string?> CheckAsync(CancellationToken ct);

    Task DownloadAsync(Action<int> progress, CancellationToken ct);

    /// <summary>
    /// Applies the update and restarts the app, so save pending work before calling.
    /// </summary>
    Task ApplyAndRestartAsync(CancellationToken ct);
}
