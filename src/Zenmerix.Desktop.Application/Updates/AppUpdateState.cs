namespace Zenmerix.Desktop.Application.Updates;

/// <summary>
/// App-update state.
/// </summary>
public enum AppUpdateState
{
    /// <summary>Updates are not supported; everything is a no-op.</summary>
    NotSupported,

    /// <summary>
    /// Every state after NotSupported means the engine supports updates.
    /// </summary>
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    Downloading,
    ReadyToRestart,
    Error,
}
