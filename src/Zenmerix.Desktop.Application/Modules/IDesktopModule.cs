using System.Reflection;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Zenmerix.Desktop.Application.Modules;

/// <summary>
/// Declares a desktop product module. Registered ahead of host resolution as a
/// single <c>IDesktopModule</c> service; the host wires up what is enabled in
/// the tenant manifest. A disabled module's migrations are never applied.
/// </summary>
public interface IDesktopModule
{
    /// <summary>Stable module key, e.g. "pos" or "restaurant".</summary>
    string Name { get; }

    /// <summary>
    /// Label shown to users; Name is the stable key, so changing this text does not change the
    /// module's identity.
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Owned table-name prefix, e.g. "rest_". Migrations between modules are
    /// independent and the host rejects a new module whose prefix collides.
    /// </summary>
    string TablePrefix { get; }

    /// <summary>
    /// The host wires this up only for modules the tenant manifest enables, so a disabled module
    /// registers nothing. Code outside the module cannot rely on these services being present.
    /// </summary>
    void ConfigureServices(IServiceCollection services);

    /// <summary>
    /// Adds this module's entity types and applies the table-name prefix; POS
    /// entities and the shared identity tables are never prefixed.
    /// </summary>
    void ConfigureModel(ModelBuilder modelBuilder);

    /// <summary>
    /// Optional feature-flag key (a tenant controller product module code,
    /// e.g. "restaurant") gating this module's screens. A module without one
    /// is always presented; the host hides gated modules whose code the
    /// tenant's manifest does not enable.
    /// </summary>
    string? FeatureFlag => null;

    /// <summary>
    /// This module's sidebar entries, contributed by the host into its
    /// shell navigation.
    /// </summary>
    IReadOnlyList<NavEntry> Navigation => [];

    /// <summary>
    /// Assembly carrying this module's Razor pages. A non-null assembly
    /// must be referenced by the host project so its embedded resources are
    /// baked into the executable rather than resolved from a sibling folder.
    /// </summary>
    Assembly? UiAssembly => null;
}
