/*
 * Builds a new list of the three compiled-in modules on each call, in the order they are
 * registered.
 */
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Modules.Catalog;
using Zenmerix.Desktop.Modules.Customers;
using Zenmerix.Desktop.Modules.Pos;

namespace Zenmerix.Desktop.Composition;

/// <summary>
/// The statically-linked module table.
/// </summary>
public static class DesktopModules
{
    public static IReadOnlyList<IDesktopModule> Create() =>
    [
        new CatalogModule(),
        new CustomersModule(),
        new PosModule(),
    ];
}
