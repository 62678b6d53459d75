/*
 * Registers the customers module with the desktop host: its name, display name and table prefix,
 * its services, its entity model through CustomersModel, the assembly holding its UI, and one
 * navigation entry. ConfigureServices adds a sync entity handler and an outbox result handler
 * alongside the customer directory and the create use case.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Modules;
using Zenmerix.Desktop.Application.Sync;
using Zenmerix.Desktop.Modules.Customers.Application;
using Zenmerix.Desktop.Modules.Customers.Persistence;
using Zenmerix.Desktop.Modules.Customers.Sync;

namespace Zenmerix.Desktop.Modules.Customers;

public sealed class CustomersModule : IDesktopModule
{
    public string Name => "customers";
    public string DisplayName => "Customers";
    public string TablePrefix => "cus_";

    public void ConfigureServices(IServiceCollection services)
    {
        // Every registration here is a singleton, so one instance of each serves the whole
        // container.
        services.AddSingleton<ICustomerDirectory, CustomerDirectory>();
        services.AddSingleton<ICreateCustomer, CreateCustomerUseCase>();

        // Outbox handlers.
        services.AddSingleton<ISyncEntityHandler, CustomerSyncHandler>();
        services.AddSingleton<IOutboxResultHandler, CustomerCreateResultHandler>();
    }

    public void ConfigureModel(ModelBuilder modelBuilder) => CustomersModel.Configure(modelBuilder);

    public System.Reflection.Assembly UiAssembly => typeof(CustomersModule).Assembly;

    public IReadOnlyList<NavEntry> Navigation { get; } = new[]
    {
        new NavEntry("customers.list", "Customers", "/customers", "users", "Item Cart", 30, AvailableOffline: true),
    };
}
