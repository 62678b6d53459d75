namespace Zenmerix.Desktop.Core.Abstractions;

/// <summary>
/// Storage locations.
/// </summary>
public interface IAppPaths
{
    string DataDirectory { get; }
    string LogsDirectory { get; }
}

/// <summary>Network reachability. Never a prerequisite for selling.</summary>
public interface INetworkStatus
{
    /// <summary>
    /// Selling must not wait on this value, so it can only gate sync work.
    /// </summary>
    bool IsNetworkAvailable { get; }
    event EventHandler<bool> NetworkAvailabilityChanged;
}

/// <summary>Device/build metadata carried on sync requests (appVersion, platform, osVersion).</summary>
public interface IAppInfo
{
    string AppVersion { get; }
    string Platform { get; }
    string OsVersion { get; }
    string MachineName { get; }
}
