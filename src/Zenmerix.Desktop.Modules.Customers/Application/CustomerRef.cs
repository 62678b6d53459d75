using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Modules.Customers.Application;

/// <summary>
/// Identity of a customer row: a server id for synced rows, or the local client-ref guid
/// for a create still pending sync.
/// </summary>
public readonly record struct CustomerRef(long? ServerId, Guid? ClientId)
{
    public static CustomerRef Server(long id) => new(id, null);
    public static CustomerRef Client(Guid id) => new(null, id);
    /// <summary>
    /// Exactly one id must be set, a server id must be positive, and a client id must not be
    /// Guid.Empty; Server(0) is invalid.
    /// </summary>
    public bool IsValid => ServerId.HasValue ^ ClientId.HasValue && (ServerId is null or > 0) && ClientId != Guid.Empty;
    public EntityRef ToEntityRef() => ServerId is { } s ? EntityRef.Server(s) : ClientId is { } c ? EntityRef.Client(c) : throw new InvalidOperationException("Empty customer reference.");
    /// <summary>
    /// Renders as "S:42", or "C:" plus 32 hex digits without hyphens.
    /// </summary>
    public override string ToString() => ServerId is { } id ? $"S:{id}" : $"C:{ClientId:N}";
}
