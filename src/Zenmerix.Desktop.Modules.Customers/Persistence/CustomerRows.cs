using Zenmerix.Desktop.Application.Persistence;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.Modules.Customers.Domain;
using Zenmerix.Sync.Contracts.Entities;

namespace Zenmerix.Desktop.Modules.Customers.Persistence;

/// <summary>
/// A customer as the server last sent it; the key is the server's id.
/// </summary>
internal sealed class CustomerReplica : ReplicaRow
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? CompanyName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public bool IsWalkIn { get; set; }
    public bool CreditAllowed { get; set; }
    public string? LifecycleStatus { get; set; }
    public bool Active { get; set; } = true;

    /// <summary>
    /// Overwrites every data field from the DTO but leaves Id alone; optional text becomes null
    /// when blank, Name an empty string when missing.
    /// </summary>
    public void Apply(CustomerSyncDto dto)
    {
        Name = dto.Name?.Trim() ?? string.Empty;
        CompanyName = CustomerRules.Clean(dto.CompanyName);
        Phone = CustomerRules.Clean(dto.Phone);
        Email = CustomerRules.Clean(dto.Email);
        IsWalkIn = dto.IsWalkIn;
        CreditAllowed = dto.CreditAllowed;
        LifecycleStatus = CustomerRules.Clean(dto.LifecycleStatus);
        Active = dto.Active;
    }

    public CustomerSummary ToSummary() => new(
        CustomerRef.Server(Id), Name, CompanyName, Phone, Email, IsWalkIn, CreditAllowed,
        IsLocal: false, CustomerSyncState.Synced, LifecycleStatus);
}

/// <summary>
/// A customer created on this till, kept until the server has it. <see cref="CreateOpId"/> is its
/// <c>customer.create.v1</c> operation; <see cref="ServerId"/> is set when the server accepts it.
/// </summary>
internal sealed class LocalCustomer
{
    public Guid ClientId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? CompanyName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string CreatedByUserId { get; set; } = string.Empty;
    public Guid CreateOpId { get; set; }
    public CustomerSyncState Status { get; set; }
    public long? ServerId { get; set; }
    public DateTime? SyncedAtUtc { get; set; }
    public string? RejectionCode { get; set; }
    public string? RejectionMessage { get; set; }

    /// <summary>
    /// Referenced by the server id once the server has given one, so later sales name the
    /// server's customer; until then by the client id.
    /// </summary>
    public CustomerSummary ToSummary() => new(
        ServerId is { } id ? CustomerRef.Server(id) : CustomerRef.Client(ClientId),
        Name, CompanyName, Phone, Email, IsWalkIn: false, CreditAllowed: false,
        IsLocal: true, Status, RejectionMessage: RejectionMessage);
}
