using Zenmerix.Desktop.Application.Persistence;

namespace Zenmerix.Desktop.Infrastructure.ReferenceData;

// Reference-data replica rows: a local copy of server data, filled by the reference sync handlers.
// Pure data carriers, read through IReferenceData.

internal sealed class ReplicaPaymentType : ReplicaRow
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

internal sealed class ReplicaCurrency : ReplicaRow
{
    public long Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Symbol { get; set; }
    public bool IsBase { get; set; }
    public bool IsDefault { get; set; }
}

internal sealed class ReplicaVatRate : ReplicaRow
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Percentage { get; set; }
    public bool IsDefault { get; set; }
}

internal sealed class ReplicaCashier : ReplicaRow
{
    /// <summary>The server user id.</summary>
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string Initials { get; set; } = string.Empty;
    public bool HasPin { get; set; }

    /// <summary>The cashier's permissions as a JSON array.</summary>
    public string PermissionsJson { get; set; } = "[]";
}

/// <summary>One-row entities (<c>company</c>, <c>settings</c>), keyed by entity name, held as JSON.</summary>
internal sealed class ReplicaSingleton : ReplicaRow
{
    public string Entity { get; set; } = string.Empty;
    public string DataJson { get; set; } = "{}";
}
