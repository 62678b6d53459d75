namespace Zenmerix.Desktop.Infrastructure.Sync;

/// <summary>
/// Outbox figures for the sync status and the heartbeat, read by
/// <see cref="OutboxQueries.ReadStatsAsync"/>; LastDeviceSeq is 0 before the first operation.
/// </summary>
internal sealed record OutboxStats(int PendingOps, int RejectedOps, DateTime? OldestPendingAtUtc, long LastDeviceSeq);
