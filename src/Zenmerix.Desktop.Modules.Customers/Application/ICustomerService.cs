using Zenmerix.Desktop.Core.Results;

namespace Zenmerix.Desktop.Modules.Customers.Application;

/// <summary>Read side for customer selection and detail display.</summary>
public interface ICustomerDirectory
{
    /// <summary>
    /// take bounds how many rows come back.
    /// </summary>
    Task<IReadOnlyList<CustomerSummary>> SearchAsync(string text, int take = 30, CancellationToken ct = default);
    /// <summary>
    /// Either form of CustomerRef is accepted, so a customer whose create is still pending sync can
    /// be fetched by its client id.
    /// </summary>
    Task<CustomerSummary?> GetAsync(CustomerRef customer, CancellationToken ct = default);

    /// <summary>Returns the walk-in customer.</summary>
    Task<CustomerSummary?> GetWalkInAsync(CancellationToken ct = default);

    /// <summary>OpId of this till's pending create for a local client-ref, or null once flushed/absent.</summary>
    Task<Guid?> GetPendingCreateOpIdAsync(Guid clientId, CancellationToken ct = default);

    /// <summary>Customers created on this till.</summary>
    Task<IReadOnlyList<CustomerSummary>> ListCreatedOnThisTillAsync(int take = 100, CancellationToken ct = default);
}

/// <summary>Customer creation, usable offline.</summary>
public interface ICreateCustomer
{
    /// <summary>
    /// Returns a Result so the form can handle a failed create without catching exceptions.
    /// </summary>
    Task<Result<CustomerSummary>> ExecuteAsync(NewCustomer input, CancellationToken ct = default);
}
