// Stands in for nopCommerce's engine start-up: registers the stand-in services and starts them.
//
// Use in a host (Program.cs):
//   builder.Services.AddNopStandIn(builder.Configuration, builder.Environment.ContentRootPath);
//       - connection string "ConnectionStrings:Nop" (default "Data Source=App_Data/nop.db", relative to the content root),
//         encryption key "Nop:EncryptionKey" (optional)
//   builder.Services.AddNopPlugin(builder.Configuration, typeof(SomePluginType).Assembly, "Plugin.System.Name");
//       - runs the assembly's INopStartup.ConfigureServices, registers its IConsumer<T>, IScheduleTask, IRouteProvider
//         and plugin (IPlugin) types; the host adds the MVC application part itself
//   var app = builder.Build();
//   app.UseNopStandIn();                 - sets EngineContext, creates the host tables, runs INopStartup.Configure
//   await NopDataInstaller.InstallRequiredDataAsync(app.Services, "http://127.0.0.1:5080/");   - store, language, ...
//   app.MapNopRoutes();                  - IRouteProvider routes (after UseRouting)
//   install the plugin: scope.ServiceProvider.GetRequiredService<IPluginService>().InstallPluginAsync("Plugin.System.Name")
//   (the plugin's InstallAsync runs its SchemaMigration through IMigrationManager); UninstallPluginAsync undoes it.
// Without a web host (tests): services.AddNopStandIn(configuration, folder); provider.UseNopStandIn().
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Events;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Core.Infrastructure;

public static partial class NopStandInServiceCollectionExtensions
{
    /// <summary>
    /// Registers the stand-in: data (linq2db over SQLite), IRepository&lt;T&gt;, the migration manager, the static cache,
    /// the file provider, every service (scoped), the settings classes (loaded from ISettingService per scope)
    /// and IHttpContextAccessor
    /// </summary>
    public static IServiceCollection AddNopStandIn(this IServiceCollection services, IConfiguration configuration,
        string contentRootPath = null)
    {
        contentRootPath ??= Directory.GetCurrentDirectory();

        services.TryAddSingleton(configuration);
        services.AddHttpContextAccessor();

        var connectionString = NopDataProvider.PrepareConnectionString(configuration.GetConnectionString("Nop"), contentRootPath);
        services.AddSingleton(new NopDataProvider(connectionString));
        services.AddScoped<NopDataContext>();
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddSingleton<IMigrationManager, MigrationManager>();

        services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRootPath));
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.TryAddSingleton(new PluginRegistry());

        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<IWorkContext, WorkContext>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IProductAttributeService, ProductAttributeService>();
        services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
        services.AddScoped<IProductAttributeFormatter, ProductAttributeFormatter>();
        services.AddScoped<ICategoryService, CategoryService>();
        services.AddScoped<IManufacturerService, ManufacturerService>();
        services.AddScoped<ISpecificationAttributeService, SpecificationAttributeService>();
        services.AddScoped<IPictureService, PictureService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IStoreMappingService, StoreMappingService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<ICustomNumberFormatter, CustomNumberFormatter>();
        services.AddScoped<IShipmentService, ShipmentService>();
        services.AddScoped<ITaxService, TaxService>();
        services.AddScoped<IEncryptionService, EncryptionService>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<IDateTimeHelper, DateTimeHelper>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IPluginService, PluginService>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();

        AddNopSettings(services, typeof(BaseEntity).Assembly);

        return services;
    }

    /// <summary>
    /// Registers every ISettings class of the assembly, loaded from ISettingService in each scope
    /// </summary>
    public static IServiceCollection AddNopSettings(this IServiceCollection services, Assembly assembly)
    {
        var settingTypes = assembly.GetTypes()
            .Where(type => typeof(ISettings).IsAssignableFrom(type) && type is { IsClass: true, IsAbstract: false });

        foreach (var settingType in settingTypes)
        {
            services.AddScoped(settingType, serviceProvider => serviceProvider.GetRequiredService<ISettingService>()
                .LoadSettingAsync(settingType).GetAwaiter().GetResult());
        }

        return services;
    }

    /// <summary>
    /// Registers a plug-in assembly: runs its INopStartup.ConfigureServices (by Order), registers its settings classes,
    /// IConsumer&lt;T&gt; implementations, IScheduleTask implementations, IRouteProvider implementations and its plugin
    /// class (IPlugin) under the system name
    /// </summary>
    public static IServiceCollection AddNopPlugin(this IServiceCollection services, IConfiguration configuration,
        Assembly assembly, string systemName, string friendlyName = null)
    {
        var types = assembly.GetTypes().Where(type => type is { IsClass: true, IsAbstract: false } && !type.ContainsGenericParameters).ToList();

        var startups = types.Where(type => typeof(INopStartup).IsAssignableFrom(type))
            .Select(type => (INopStartup)Activator.CreateInstance(type))
            .OrderBy(startup => startup.Order)
            .ToList();
        foreach (var startup in startups)
        {
            startup.ConfigureServices(services, configuration);
            services.AddSingleton(startup);
        }

        AddNopSettings(services, assembly);

        foreach (var type in types)
        {
            var consumerInterfaces = type.GetInterfaces()
                .Where(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IConsumer<>));
            foreach (var consumerInterface in consumerInterfaces)
                services.AddScoped(consumerInterface, type);

            if (typeof(IScheduleTask).IsAssignableFrom(type))
                services.TryAddScoped(type);

            if (typeof(IRouteProvider).IsAssignableFrom(type))
                services.AddSingleton(typeof(IRouteProvider), type);
        }

        var pluginType = types.FirstOrDefault(type => typeof(IPlugin).IsAssignableFrom(type));
        if (pluginType != null)
        {
            services.TryAddScoped(pluginType);
            services.AddScoped(typeof(IPlugin), serviceProvider => serviceProvider.GetRequiredService(pluginType));

            var registry = (PluginRegistry)services.FirstOrDefault(descriptor => descriptor.ServiceType == typeof(PluginRegistry))?.ImplementationInstance;
            if (registry == null)
            {
                registry = new PluginRegistry();
                services.RemoveAll<PluginRegistry>();
                services.AddSingleton(registry);
            }

            registry.Plugins[systemName] = (pluginType, friendlyName);
        }

        return services;
    }

    /// <summary>
    /// Starts the stand-in: sets EngineContext and creates the host tables
    /// </summary>
    public static IServiceProvider UseNopStandIn(this IServiceProvider serviceProvider)
    {
        EngineContext.Create(serviceProvider);
        NopDataInstaller.CreateHostTables(serviceProvider.GetRequiredService<NopDataProvider>());

        return serviceProvider;
    }

    /// <summary>
    /// Starts the stand-in (see the IServiceProvider overload) and runs the plug-ins' INopStartup.Configure
    /// </summary>
    public static IApplicationBuilder UseNopStandIn(this IApplicationBuilder application)
    {
        application.ApplicationServices.UseNopStandIn();

        foreach (var startup in application.ApplicationServices.GetServices<INopStartup>().OrderBy(startup => startup.Order))
            startup.Configure(application);

        return application;
    }

    /// <summary>
    /// Registers the routes of every IRouteProvider (higher priority first)
    /// </summary>
    public static IEndpointRouteBuilder MapNopRoutes(this IEndpointRouteBuilder endpointRouteBuilder)
    {
        foreach (var routeProvider in endpointRouteBuilder.ServiceProvider.GetServices<IRouteProvider>().OrderByDescending(provider => provider.Priority))
            routeProvider.RegisterRoutes(endpointRouteBuilder);

        return endpointRouteBuilder;
    }
}
