// Stand-in for the nopCommerce host: registration of the host's data layer, migrations, cache, files and services.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Framework;

namespace Nop.Core.Infrastructure;

public static class NopStandInServiceCollectionExtensions
{
    /// <summary>
    /// Registers the host's stand-in: one SQLite data connection per scope, repositories, the migration manager,
    /// the memory cache, the file provider under the content root, every host service and the host's settings classes
    /// </summary>
    public static IServiceCollection AddNopStandIn(this IServiceCollection services, string connectionString, string contentRootPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(connectionString);
        ArgumentException.ThrowIfNullOrEmpty(contentRootPath);

        services.AddHttpContextAccessor();

        // data
        services.AddScoped(_ => new NopDataConnection(connectionString));
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddSingleton<IMigrationManager>(new MigrationManager(connectionString));

        // infrastructure
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRootPath));
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<IWorkContext, WebWorkContext>();
        services.AddScoped<IStoreContext, WebStoreContext>();
        services.AddScoped<IWebHelper, WebHelper>();

        // services
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILogger, DefaultLogger>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IGiftCardService, GiftCardService>();
        services.AddScoped<IRewardPointService, RewardPointService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IShipmentService, ShipmentService>();
        services.AddScoped<IDownloadService, DownloadService>();
        services.AddScoped<IMessageTemplateService, MessageTemplateService>();
        services.AddScoped<IMessageTokenProvider, MessageTokenProvider>();
        services.AddScoped<IWorkflowMessageService, WorkflowMessageService>();
        services.AddScoped<IQueuedEmailService, QueuedEmailService>();
        services.AddScoped<IEmailAccountService, EmailAccountService>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<IDateTimeHelper, DateTimeHelper>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();

        // the host's settings classes
        services.AddNopSettings<CurrencySettings>();
        services.AddNopSettings<TaxSettings>();
        services.AddNopSettings<EmailAccountSettings>();

        return services;
    }

    /// <summary>
    /// Registers a settings class: each scope loads it through ISettingService for the current store
    /// </summary>
    public static IServiceCollection AddNopSettings<TSettings>(this IServiceCollection services) where TSettings : class, ISettings, new()
    {
        // Each scope loads the settings once for the current store, or store 0 when there is none,
        // and blocks on the async calls. The nopCommerce host finds and registers every ISettings
        // class by itself, but this stub registers only the classes passed here or through the
        // assembly overload.
        services.AddScoped(provider => LoadSettings<TSettings>(provider));
        return services;
    }

    /// <summary>
    /// Registers every settings class of an assembly (a plug-in's) the same way
    /// </summary>
    public static IServiceCollection AddNopSettings(this IServiceCollection services, Assembly assembly)
    {
        // GetMethod with one generic parameter picks the generic overload above. Each non-abstract
        // class that implements ISettings and has a parameterless constructor is then registered
        // as if AddNopSettings<T> had been called. nopCommerce scans every loaded assembly this
        // way, while this stub scans only the assembly it is given.
        var register = typeof(NopStandInServiceCollectionExtensions).GetMethod(nameof(AddNopSettings), 1, [typeof(IServiceCollection)]);
        foreach (var type in assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract && typeof(ISettings).IsAssignableFrom(type)
                     && type.GetConstructor(Type.EmptyTypes) != null))
            register!.MakeGenericMethod(type).Invoke(null, [services]);

        return services;
    }

    private static TSettings LoadSettings<TSettings>(IServiceProvider provider) where TSettings : ISettings, new()
    {
        var storeId = provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;
        return provider.GetRequiredService<ISettingService>().LoadSettingAsync<TSettings>(storeId).GetAwaiter().GetResult();
    }
}
