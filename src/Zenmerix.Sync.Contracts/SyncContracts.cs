using System;
using System.Collections.Generic;

namespace Zenmerix.Sync.Contracts;

public sealed class PullResponse
{
    /// <summary>More changes remain; the client pulls again.</summary>
    public bool HasMore { get; set; }
    public bool SnapshotStarted { get; set; }
    public bool SnapshotComplete { get; set; }
    public DateTime ServerTimeUtc { get; set; }
    public List<EntityChange> Changes { get; set; } = [];
    /// <summary>
    /// Empty until the server supplies one. Send back whatever is returned here, without parsing
    /// it.
    /// </summary>
    public string NextCursor { get; set; } = string.Empty;
}

public sealed class PushRequest
{
    /// <summary>Ordered oldest-first (proposed to the server in the client's own
    /// recorded order). Max <see cref="SyncProtocol.MaxPushBatch"/> per request.</summary>
    public List<SyncOperation> Operations { get; set; } = [];
}

/// <summary>
/// One recorded business event, as it travels. The payload is the operation's OWN
/// serialized snapshot captured at record time — never a re-read of current row
/// state.
/// </summary>
public sealed class SyncOperation
{
    /// <summary>
    /// Client-minted identity of the operation, separate from DeviceSeq, which orders it on the
    /// device.
    /// </summary>
    public Guid OpId { get; set; }

    /// <summary>The device's 1-based local op_log sequence.</summary>
    public long DeviceSeq { get; set; }

    /// <summary><see cref="Payloads.OperationTypes"/>.</summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>Hybrid logical clock — the causal tiebreak within a shared apply
    /// timestamp.</summary>
    public string Hlc { get; set; } = string.Empty;

    /// <summary>When it happened — immutable.</summary>
    public DateTime OccurredAtUtc { get; set; }

    /// <summary>The server cashier id acting (never a local id).</summary>
    public string ActorUserId { get; set; } = string.Empty;

    /// <summary>Deferral gate: these operation ids must reach a terminal result
    /// before this one applies. Null or empty for every self-contained operation.</summary>
    public List<Guid>? DependsOn { get; set; }

    /// <summary>Canonical JSON of the typed payload — the snapshot frozen at
    /// record time.</summary>
    public string PayloadJson { get; set; } = "{}";
}

public sealed class PushResponse
{
    /// <summary>
    /// Match results to operations by position, as Results follows submitted order one-for-one.
    /// </summary>
    public DateTime ServerTimeUtc { get; set; }

    /// <summary>Exactly one result per submitted operation, in submitted order.</summary>
    public List<OperationResult> Results { get; set; } = [];
}

/// <summary>
/// Per-operation result statuses reported by the server.
/// </summary>
public static class OperationStatus
{
    /// <summary>
    /// Matched by exact, case-sensitive string equality in IsTerminalSuccess; "applied" would not
    /// count.
    /// </summary>
    public const string Applied = "Applied";
    public const string AppliedWithWarnings = "AppliedWithWarnings";
    public const string Duplicate = "Duplicate";
    /// <summary>
    /// Deferred and Rejected fall outside IsTerminalSuccess, so that check never marks them
    /// purgeable.
    /// </summary>
    public const string Deferred = "Deferred";
    public const string Rejected = "Rejected";

    /// <summary>True when the operation has a recorded terminal server outcome
    /// and may be purged.</summary>
    public static bool IsTerminalSuccess(string status) =>
        status is Applied or AppliedWithWarnings or Duplicate;
}

/// <summary>
/// One changed row in a pull page. <see cref="Entity"/> is a <see cref="SyncEntities"/> name and
/// <see cref="Op"/> a <see cref="ChangeOps"/> value.
/// </summary>
public sealed class EntityChange
{
    public string Entity { get; set; } = string.Empty;

    /// <summary>The row's key as text (a server id, or the user id for cashiers).</summary>
    public string Id { get; set; } = string.Empty;

    public string Op { get; set; } = ChangeOps.Upsert;

    /// <summary>The entity's sync DTO as JSON. Null for a delete.</summary>
    public string? DataJson { get; set; }
}

/// <summary>
/// The server's outcome for one pushed operation, in the order the operations were sent.
/// </summary>
public sealed class OperationResult
{
    public Guid OpId { get; set; }

    /// <summary><see cref="OperationStatus"/>.</summary>
    public string Status { get; set; } = OperationStatus.Applied;

    /// <summary><see cref="RejectCodes"/> when rejected or deferred.</summary>
    public string? Code { get; set; }
    public string? Message { get; set; }
    public List<OperationWarning>? Warnings { get; set; }

    /// <summary>Ids the server assigned, such as "invoiceId" and "invoiceNo" for a sale.</summary>
    public Dictionary<string, string> ServerRefs { get; set; } = [];
}

/// <summary>A non-blocking note on an applied operation; <see cref="Code"/> is a <see cref="WarningCodes"/> value.</summary>
public sealed class OperationWarning
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
