namespace Zenmerix.Desktop.Modules.Customers.Application;

/// <summary>
/// Synced is the zero value, so a default or unset state reads as synced; reordering members
/// changes that.
/// </summary>
public enum CustomerSyncState { Synced, Pending, Rejected }

/// <summary>A customer row as the UI needs it.</summary>
public sealed record CustomerSummary(
    CustomerRef Ref,
    string Name,
    string? CompanyName,
    string? Phone,
    string? Email,
    bool IsWalkIn,
    bool CreditAllowed,
    bool IsLocal,
    CustomerSyncState SyncState,
    string? LifecycleStatus = null,
    string? RejectionMessage = null)
{
    /// <summary>Display line: "Name" or "Name · Company".</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(CompanyName) ? Name : $"{Name} · {CompanyName}";
}

/// <summary>Input for the create-customer form.</summary>
public sealed record NewCustomer(string Name, string? CompanyName = null, string? Phone = null, string? Email = null, string? Address = null);
