namespace Zenmerix.Desktop.Application.Sync;

/// <summary>
/// The connectivity states the UI distinguishes.
/// </summary>
public enum ConnectivityState
{
    /// <summary>No connectivity observed yet.</summary>
    Unknown,

    /// <summary>Internet present and the sync server reachable.</summary>
    Online,

    /// <summary>No connectivity at all.</summary>
    NoInternet,

    /// <summary>Internet present, sync server unreachable.</summary>
    ServerUnreachable,
}
