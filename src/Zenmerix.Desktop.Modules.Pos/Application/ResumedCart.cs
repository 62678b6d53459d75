using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.Modules.Pos.Domain;

namespace Zenmerix.Desktop.Modules.Pos.Application;

/// <summary>A resumed held cart and its captured customer snapshot.</summary>
public sealed record ResumedCart(Cart Cart, CustomerRef? Customer, string? Note);
