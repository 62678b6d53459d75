using Zenmerix.Desktop.Application.Sync;

namespace Zenmerix.Desktop.Infrastructure.Agent;

/// <summary>
/// Connectivity monitor singleton. Probes the server (the startup probe and
/// on-demand checks) and reports the resulting connectivity state.
/// </summary>
public interface IConnectivityMonitor
{
    /// <summary>
    /// Single current value; StateChanged is only raised when this changes.
    /// </summary>
    ConnectivityState State { get; }

    /// <summary>UTC instant the device went offline, or null while online.</summary>
    DateTime? OfflineSinceUtc { get; }

    /// <summary>Raised when the state changes.</summary>
    event EventHandler<ConnectivityState> StateChanged;

    /// <summary>Queue a probe (fire-and-forget). Never blocks the calling thread.</summary>
    void RequestProbe();

    /// <summary>Probe now and return the resulting state (startup + manual checks).</summary>
    Task<ConnectivityState> ProbeNowAsync(CancellationToken ct = default);

    /// <summary>
    /// A sync call reached the server successfully — online proof from normal
    /// traffic. Lets the monitor confirm reachability without a separate probe
    /// round-trip.
    /// </summary>
    Task ReportReachableAsync(CancellationToken ct = default);
}
