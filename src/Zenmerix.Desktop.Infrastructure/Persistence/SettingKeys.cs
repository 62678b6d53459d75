namespace Zenmerix.Desktop.Infrastructure.Persistence;

/// <summary>
/// Well-known keys for the local <c>setting</c> table (one JSON-or-primitive
/// value per key).
/// </summary>
internal static class SettingKeys
{
    /// <summary>Last confirmed pull resume cursor. Generation-bound.</summary>
    public const string PullCursor = "sync.pull.cursor";

    /// <summary>Server cursor generation paired with <see cref="PullCursor"/>.</summary>
    public const string PullGeneration = "sync.pull.generation";

    /// <summary>
    /// Timestamps of the last completed push and pull, kept for diagnostics and staleness display.
    /// </summary>
    public const string LastPushUtc = "sync.last_push_utc";
    public const string LastPullUtc = "sync.last_pull_utc";

    /// <summary>Cached device enrollment snapshot.</summary>
    public const string Enrollment = "device.enrollment";

    /// <summary>Cached device revocation snapshot.</summary>
    public const string Revocation = "device.revocation";

    /// <summary>Cached module-disabled set.</summary>
    public const string ModuleDisabled = "device.module_disabled";

    /// <summary>Cached effective policy.</summary>
    public const string Policy = "device.policy";
}
