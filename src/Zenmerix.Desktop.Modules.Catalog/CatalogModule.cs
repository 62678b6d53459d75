/*
 * Describes the catalog module to the desktop host: its name and table prefix, the services it
 * adds, its EF Core model, the assembly holding its pages, and one navigation entry that points at
 * the items page.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Catalog.Application;
using Zenmerix.Desktop.Modules.Catalog.Persistence;
using Zenmerix.Desktop.Modules.Catalog.Sync;

namespace Zenmerix.Desktop.Modules.Catalog;

/// <summary>
/// The till's view of the catalog: categories, services and items, kept current from the server.
/// </summary>
public sealed class CatalogModule : IDesktopModule
{
    public string Name => "catalog";
    public string DisplayName => "Catalog";
    public string TablePrefix => "cat_";

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<ICatalog, CatalogService>();
        // Both sync handlers are registered against the same interface, so resolving all
        // ISyncEntityHandler services yields each of them.
        services.AddSingleton<ISyncEntityHandler, ItemSyncHandler>();
        services.AddSingleton<ISyncEntityHandler, CategorySyncHandler>();
    }

    public void ConfigureModel(ModelBuilder modelBuilder) => CatalogModel.Configure(modelBuilder);

    public Assembly? UiAssembly => typeof(CatalogModule).Assembly;

    /// <summary>
    /// The "/items" path here matches the route declared on ItemsPage.
    /// </summary>
    public IReadOnlyList<NavEntry> Navigation { get; } = new[]
    {
        new NavEntry("catalog.items", "Items", "/items", "box", "Item Cart", 40, true)
    };
}
