/*
 * An immutable record of one queued sync operation: its ID, device sequence, type, actor, payload
 * JSON, state, attempts and last error.
 */
namespace Zenmerix.Desktop.Application.Sync;

public sealed record OutboxOperationInfo(
    Guid OpId,
    long DeviceSeq,
    string Type,
    DateTime OccurredAtUtc,
    string ActorUserId,
    string? PayloadJson,
    OutboxState State,
    int Attempts,
    string? LastError);
