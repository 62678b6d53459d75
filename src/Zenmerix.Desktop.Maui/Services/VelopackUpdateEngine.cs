using Velopack;
using Zenmerix.Desktop.Application.Updates;

namespace Zenmerix.Desktop.Maui.Services;

/// <summary>The update engine over Velopack's <see cref="UpdateManager"/>, on this operating
/// system's channel and with the locator <see cref="VelopackBootstrap"/> chose. Unsupported when the
/// bootstrap failed or the app was not installed by Velopack (a run from the IDE); it then reports
/// the build's own version.</summary>
public sealed class VelopackUpdateEngine : IUpdateEngine
{
    private readonly UpdateManager? _manager;
    /// <summary>The update the last check found; the download and the apply work on it.</summary>
    private UpdateInfo? _found;

    public VelopackUpdateEngine(BuildInfo build)
    {
        Channel = VelopackBootstrap.Channel;
        // Without a bootstrap no locator was set, and the manager could not even be built.
        if (VelopackBootstrap.StartupError is null)
        {
            var manager = new UpdateManager(new UpdateOptions { ExplicitChannel = Channel }, VelopackBootstrap.Locator);
            _manager = manager.IsInstalled ? manager : null;
        }

        CurrentVersion = _manager?.CurrentVersion?.ToString() ?? build.Version;
    }

    public bool IsSupported => _manager is not null;
    public string CurrentVersion { get; }
    public string Channel { get; }
    public string? PendingVersion => _found?.TargetFullRelease.Version.ToString();

    public async Task<string?> CheckAsync(CancellationToken ct)
    {
        if (_manager is null)
        {
            return null;
        }

        _found = await _manager.CheckForUpdatesAsync().WaitAsync(ct);
        return PendingVersion;
    }

    public Task DownloadAsync(Action<int> progress, CancellationToken ct) =>
        _manager is null || _found is null ? Task.CompletedTask : _manager.DownloadUpdatesAsync(_found, progress, ct);

    /// <summary>Velopack ends this process, installs the update and starts the new version.</summary>
    public Task ApplyAndRestartAsync(CancellationToken ct)
    {
        if (_manager is not null && _found is not null)
        {
            _manager.ApplyUpdatesAndRestart(_found.TargetFullRelease);
        }

        return Task.CompletedTask;
    }
}
