using Zenmerix.Desktop.Modules.Pos.Domain;
using Zenmerix.Desktop.Modules.Customers.Application;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>Inputs to a checkout. <see cref="PayRemainderOnCredit"/> toggles whether an underpayment
/// becomes deferred credit (true) or a decline (false).</summary>
public sealed record CheckoutRequest(
    Cart Cart,
    CustomerRef? Customer,
    IReadOnlyList<TenderInput> Tenders,
    bool PayRemainderOnCredit,
    bool ConfirmOversell,
    string? Note = null);
