namespace Zenmerix.Desktop.Infrastructure.Agent;

/// <summary>
/// One run of the app (sys_app_sessions). Open while EndedAtUtc is null; EndKind is
/// <c>AppSessionEndKinds.Clean</c> or <c>Unclean</c> once it ends.
/// </summary>
internal sealed class AppSessionRow
{
    public Guid Id { get; set; }
    public string AppVersion { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; }
    public DateTime LastActivityAtUtc { get; set; }
    public DateTime? EndedAtUtc { get; set; }
    public string? EndKind { get; set; }
    public DateTime? ReportedAtUtc { get; set; }
}

/// <summary>
/// One offline period (sys_connectivity_intervals); Kind is a <c>ConnectivityKinds</c> value and
/// OfflineToUtc stays null while the period runs.
/// </summary>
internal sealed class ConnectivityIntervalRow
{
    public Guid Id { get; set; }
    public string Kind { get; set; } = string.Empty;
    public DateTime OfflineFromUtc { get; set; }
    public DateTime? OfflineToUtc { get; set; }
    public DateTime? ReportedAtUtc { get; set; }
}
