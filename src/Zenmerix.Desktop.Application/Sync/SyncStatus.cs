namespace Zenmerix.Desktop.Application.Sync;

/// <summary>
/// Live snapshot of the sync engine’s state, exposed to the shell so
/// the status bar / toolbar can render green/grey/red dots, queue
/// counts, and the offline banner without calling back into the
/// engine itself.
/// </summary>
public sealed record SyncStatus(
    ConnectivityState Connectivity,
    bool IsSyncing,
    int PendingOperations,
    int RejectedOperations,
    DateTime? OldestPendingAtUtc,
    DateTime? LastSuccessfulPushUtc,
    DateTime? LastSuccessfulPullUtc,
    string? LastError,
    DateTime? OfflineSinceUtc)
{
    /// <summary>
    /// Starting state before anything is known: connectivity Unknown rather than offline, zero
    /// counts and no timestamps. One shared instance is enough because the record is immutable;
    /// `with` yields changed copies.
    /// </summary>
    public static SyncStatus Initial { get; } = new(
        Connectivity: ConnectivityState.Unknown,
        IsSyncing: false,
        PendingOperations: 0,
        RejectedOperations: 0,
        OldestPendingAtUtc: null,
        LastSuccessfulPushUtc: null,
        LastSuccessfulPullUtc: null,
        LastError: null,
        OfflineSinceUtc: null);
}
