/*
 * Builds the shell's navigation list from every module's entries plus the shell's own Diagnostics
 * entry, keeping only what the signed-in cashier may use and marking entries disabled while
 * offline.
 */
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Application.Session;

namespace Zenmerix.Desktop.UI.Shell;

public static class NavItems
{
    /// <summary>
    /// A null permission and AvailableOffline let this entry pass both checks in Build.
    /// </summary>
    public static readonly IReadOnlyList<NavEntry> ShellEntries =
        new[] { new NavEntry("shell.diagnostics", "Diagnostics", "/diagnostics", "activity", null, 900, AvailableOffline: true) };

    /// <summary>
    /// With no cashier, every permission-gated entry is dropped. Ties in Order sort by title,
    /// ignoring case. Offline-only gaps disable an entry with a reason rather than hiding it.
    /// </summary>
    public static IReadOnlyList<NavItem> Build(IEnumerable<IDesktopModule> modules,
        CashierSession? cashier, bool online) =>
        modules.SelectMany(m => m.Navigation)
               .Concat(ShellEntries)
               .Where(e => e.RequiredPermission is null || (cashier?.Has(e.RequiredPermission) ?? false))
               .OrderBy(e => e.Order).ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase)
               .Select(e => !e.AvailableOffline && !online
                           ? new NavItem(e, false, "Needs a connection to the server")
                           : new NavItem(e, true, null))
               .ToList();
}
