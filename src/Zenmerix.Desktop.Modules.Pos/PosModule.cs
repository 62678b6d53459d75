/*
 * Adds the point-of-sale feature to the desktop host. It registers the POS services, passes entity
 * configuration to PosModel, reports its own assembly as the UI assembly and adds two navigation
 * entries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Pos.Application;
using Zenmerix.Desktop.Modules.Pos.Persistence;
using Zenmerix.Desktop.Modules.Pos.Sync;
using Zenmerix.Desktop.Modules.Pos.UI.Printing;
using System.Collections.Generic;
using System.Reflection;

namespace Zenmerix.Desktop.Modules.Pos;

public sealed class PosModule : IDesktopModule
{
    public string Name => "pos";

    public string DisplayName => "Point of sale";

    public string TablePrefix => "pos_";

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IPosContextProvider, PosContextProvider>();
        services.AddSingleton<IStockService, StockService>();
        services.AddSingleton<ICheckoutService, CheckoutUseCase>();
        services.AddSingleton<ISalesHistory, SalesHistory>();
        services.AddSingleton<IReceiptService, ReceiptService>();
        services.AddSingleton<IHeldCarts, HeldCartStore>();
        // Registered as an outbox result handler, so PosSaleResultHandler resolves through the
        // sync abstraction rather than a POS interface.
        services.AddSingleton<IOutboxResultHandler, PosSaleResultHandler>();
        // Unlike the singletons above, each scope gets its own PosTerminal.
        services.AddScoped<PosTerminal>();
        // TryAdd keeps any printer registered earlier.
        services.TryAddScoped<BrowserReceiptPrinter>();
        // Forwards to the scoped BrowserReceiptPrinter, so within one scope both resolve to the
        // same instance.
        services.TryAddScoped<IReceiptPrinter>(sp => sp.GetRequiredService<BrowserReceiptPrinter>());
    }

    public void ConfigureModel(ModelBuilder modelBuilder) => PosModel.Configure(modelBuilder);

    public Assembly UiAssembly => typeof(PosModule).Assembly;

    /// <summary>
    /// Built once in the initializer, so every read returns the same array.
    /// </summary>
    public IReadOnlyList<NavEntry> Navigation { get; } = new[]
    {
        new NavEntry("pos.terminal", "Sell", "/pos", "cart", "Item Cart", Order: 10),
        new NavEntry("pos.sales", "Sales", "/sales", "receipt", "Item Cart", Order: 20)
    };
}
