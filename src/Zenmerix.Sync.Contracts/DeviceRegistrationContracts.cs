using System;
using System.Collections.Generic;

namespace Zenmerix.Sync.Contracts;

/// <summary>Current per-tenant policy for a registered device (mirrors
/// <c>SyncDevicePolicySetting</c> semantics: credit gating plus server-clock
/// offline enforcement plus alert threshold). Delivered on heartbeat responses.</summary>
public sealed class DevicePolicy
{
    /// <summary>
    /// Defaults apply only when the server omits a field: a 60 s heartbeat, 168 h (7 days) allowed
    /// offline and an alert after 120 min offline.
    /// </summary>
    public bool CreditSalesEnabled { get; set; }
    public int HeartbeatIntervalSeconds { get; set; } = 60;
    public int MaxOfflineHours { get; set; } = 168;
    public int OfflineAlertMinutes { get; set; } = 120;
}

/// <summary>
/// DeviceStatus is one of the DeviceStatuses strings, compared exactly as written.
/// </summary>
public sealed class PingResponse
{
    public DateTime ServerTimeUtc { get; set; }
    public string DeviceStatus { get; set; } = DeviceStatuses.Active;
}

public sealed class DesktopHealthResponse
{
    public DateTime ServerTimeUtc { get; set; }
    public string Status { get; set; } = "Healthy";
    /// <summary>
    /// Written as a literal, with the same value as SyncProtocol.Version, so changing that constant
    /// leaves this default at 1.
    /// </summary>
    public int ProtocolVersion { get; set; } = 1;
}

/// <summary>
/// A reference to an entity either by its server id or by the client id the
/// desktop minted before a server id was known.
/// </summary>
public sealed class EntityRef
{
    public long? ServerId { get; set; }
    public Guid? ClientId { get; set; }

    /// <summary>
    /// The factories don't check their argument: Server(0) or Client(Guid.Empty) builds a ref whose
    /// IsValid is false.
    /// </summary>
    public static EntityRef Server(long id) => new() { ServerId = id };
    public static EntityRef Client(Guid id) => new() { ClientId = id };

    /// <summary>Exactly one reference form per ref (never both, never neither),
    /// with a positive server id or a non-empty client id.</summary>
    public bool IsValid => ServerId.HasValue ^ ClientId.HasValue
        && (!ServerId.HasValue || ServerId.Value > 0)
        && (!ClientId.HasValue || ClientId.Value != Guid.Empty);
}

/// <summary>
/// Heartbeat: the presence tick AND the offline-interval transport (offline is a
/// server-derived tombstone over [last heartbeat, next heartbeat]; the desktop
/// ALSO sends contiguous connectivity/app intervals so the observed states'
/// durations are exact).
/// </summary>
public sealed class HeartbeatRequest
{
    public string AppVersion { get; set; } = string.Empty;
    public string? OsVersion { get; set; }
    /// <summary>
    /// This is the device's own clock. The response's ServerTimeUtc is what lets the two be
    /// compared.
    /// </summary>
    public DateTime DeviceTimeUtc { get; set; }

    /// <summary>This app launch's id — the join key between a clean/unclean app
    /// session and the sales its registers touched in the same window.</summary>
    public Guid AppSessionId { get; set; }

    /// <summary>The desktop's active user at capture time (attribution only; never
    /// identity). Optional — cleared when the user signs out.</summary>
    public string? CurrentUserId { get; set; }

    /// <summary>
    /// Counts of local queue rows at capture time, reported as they stand; never deltas since the
    /// last heartbeat.
    /// </summary>
    public int PendingOps { get; set; }
    public int RejectedOps { get; set; }

    /// <summary>Outstanding-operation queue state.</summary>
    public DateTime? OldestPendingAtUtc { get; set; }
    public DateTime? LastPushAtUtc { get; set; }
    public DateTime? LastPullAtUtc { get; set; }

    /// <summary>The op_log high-water the desktop has APPLIED at capture time.</summary>
    public long LastDeviceSeq { get; set; }

    /// <summary>Contiguous connectivity intervals not yet acked (the tail of the
    /// device's connectivity_interval).</summary>
    public List<ConnectivityIntervalDto> Connectivity { get; set; } = [];

    /// <summary>App-launch sessions not yet acked. A row with EndedAtUtc absent is
    /// an app in progress.</summary>
    public List<AppSessionDto> AppSessions { get; set; } = [];
}

/// <summary>
/// Id is the ack key: the server echoes it in HeartbeatResponse.AckedConnectivityIds, and only then
/// may the local row go.
/// </summary>
public sealed class ConnectivityIntervalDto
{
    public Guid Id { get; set; }
    public DateTime OfflineFromUtc { get; set; }
    public DateTime OfflineToUtc { get; set; }

    /// <summary><see cref="ConnectivityKinds"/>.</summary>
    public string Kind { get; set; } = ConnectivityKinds.NoInternet;
}

/// <summary>
/// Id is the ack key echoed in HeartbeatResponse.AckedAppSessionIds. Unacked rows are re-sent, so
/// the same Id can arrive more than once.
/// </summary>
public sealed class AppSessionDto
{
    public Guid Id { get; set; }
    public DateTime StartedAtUtc { get; set; }

    /// <summary>Null for a crash/kill/power loss.</summary>
    public DateTime? EndedAtUtc { get; set; }

    /// <summary><see cref="AppSessionEndKinds"/>.</summary>
    public string? EndKind { get; set; }
    /// <summary>
    /// Recorded per session, separate from the request's AppVersion, which describes the sending
    /// launch.
    /// </summary>
    public string AppVersion { get; set; } = string.Empty;
}

public sealed class HeartbeatResponse
{
    public DateTime ServerTimeUtc { get; set; }

    /// <summary>Interval ids the server durably persisted — delete from the local
    /// connectivity_interval queue.</summary>
    public List<Guid> AckedConnectivityIds { get; set; } = [];

    /// <summary>App-session ids the server persisted — delete the local rows.</summary>
    public List<Guid> AckedAppSessionIds { get; set; } = [];

    /// <summary>
    /// A new DevicePolicy carries the DevicePolicy defaults, so an absent policy never deserializes
    /// to null here.
    /// </summary>
    public DevicePolicy Policy { get; set; } = new();

    /// <summary>Set when something this device must know exists beyond "nothing at
    /// the watermark" — e.g. a policy change. The desktop debounces a pull.</summary>
    public bool PullRequested { get; set; }

    /// <summary>
    /// Same vocabulary as PingResponse.DeviceStatus: a DeviceStatuses value.
    /// </summary>
    public string DeviceStatus { get; set; } = DeviceStatuses.Active;
}
