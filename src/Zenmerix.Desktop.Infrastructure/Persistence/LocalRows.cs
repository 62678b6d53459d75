namespace Zenmerix.Desktop.Infrastructure.Persistence;

// Infrastructure-owned local rows (sync_outbox, sys_counters, sys_settings). Pure data carriers;
// the mapping lives in LocalDbContext and must match Composition's InitialLocal column for column.

/// <summary>
/// One recorded operation waiting for, or done with, its push. Written only through the outbox
/// writer of a write scope.
/// </summary>
internal sealed class OutboxOperation
{
    public Guid OpId { get; set; }

    /// <summary>1-based, unique per device, from the <c>sync.device_seq</c> counter.</summary>
    public long DeviceSeq { get; set; }

    public string Type { get; set; } = string.Empty;
    public string Hlc { get; set; } = string.Empty;
    public DateTime OccurredAtUtc { get; set; }
    public string ActorUserId { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = "{}";

    /// <summary>JSON array of the OpIds this one waits for; null when it waits for none.</summary>
    public string? DependsOnJson { get; set; }

    public OutboxState State { get; set; }
    public int Attempts { get; set; }
    public DateTime? LastAttemptAtUtc { get; set; }
    public DateTime? NextAttemptAtUtc { get; set; }
    public string? LastError { get; set; }

    /// <summary>The server's <c>OperationResult</c> as JSON, once one came back.</summary>
    public string? ResultJson { get; set; }

    public DateTime? CompletedAtUtc { get; set; }

    public OutboxOperationInfo ToInfo() =>
        new(OpId, DeviceSeq, Type, OccurredAtUtc, ActorUserId, PayloadJson, State, Attempts, LastError);
}

/// <summary>A named local sequence (<c>Counters</c>); Value is the last number issued.</summary>
internal sealed class LocalCounter
{
    public string Name { get; set; } = string.Empty;
    public long Value { get; set; }
}

/// <summary>One <see cref="SettingKeys"/> entry; Value is JSON (see <see cref="LocalSettings"/>).</summary>
internal sealed class LocalSetting
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
}
