namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>
/// Filters for the sync history list. The day filter is a UTC <see cref="DateTime"/> range rather than a
/// single date.
/// </summary>
public sealed record SalesQuery(
    DateTime? FromUtc = null,
    DateTime? ToUtc = null,
    string? Search = null,
    SaleSyncState? State = null,
    int Take = 200)
{
    /// <summary>
    /// Ceiling for Take; this record stores Take as given without clamping it.
    /// </summary>
    public const int MaxTake = 500;
}
