namespace Zenmerix.Desktop.Application.Session;

/// <summary>
/// An authenticated cashier session. Authorization in every application service
/// consults <see cref="Permissions"/>, never the cashier's displayed role.
/// </summary>
public sealed record CashierSession(
    string UserId,
    string DisplayName,
    string? Email,
    IReadOnlySet<string> Permissions,
    AuthMethod Method,
    DateTime SignedInAtUtc,
    DateTime LastOnlineVerificationUtc)
{
    /// <summary>
    /// Exact membership in the granted set; case sensitivity follows whichever comparer the set was
    /// built with.
    /// </summary>
    public bool Has(string permission) => Permissions.Contains(permission);
}
