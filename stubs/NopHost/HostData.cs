// Stands in for the nopCommerce host: what a nopCommerce database already holds before a plug-in comes
// (stores, countries, currencies, languages, an admin, an e-mail account and its order-completed template, tax settings, products).
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Configuration;

namespace NopHost;

/// <summary>
/// Fills a new database
/// </summary>
public static class HostData
{
    public const string AdminEmail = "admin@shop.test";

    /// <summary>
    /// Fills the database when it holds no store yet; returns whether it did
    /// </summary>
    public static async Task<bool> SeedAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var provider = scope.ServiceProvider;

        var stores = provider.GetRequiredService<IRepository<Store>>();
        if ((await stores.GetAllAsync()).Any())
            return false;

        await stores.InsertAsync(new Store { Name = "Webshop DK", Url = "http://127.0.0.1:5080/", CompanyName = "Webshop ApS", DisplayOrder = 1 });
        await stores.InsertAsync(new Store { Name = "Webshop DE", Url = "http://localhost:5080/", CompanyName = "Webshop ApS", DisplayOrder = 2 });

        var countries = provider.GetRequiredService<IRepository<Country>>();
        var displayOrder = 0;
        foreach (var (name, two, three) in new[]
                 {
                     ("Denmark", "DK", "DNK"), ("Germany", "DE", "DEU"), ("Sweden", "SE", "SWE"), ("United States", "US", "USA")
                 })
            await countries.InsertAsync(new Country
            {
                Name = name, TwoLetterIsoCode = two, ThreeLetterIsoCode = three, Published = true, DisplayOrder = ++displayOrder
            });

        var currencies = provider.GetRequiredService<IRepository<Currency>>();
        var dkk = new Currency { Name = "Danish krone", CurrencyCode = "DKK", Rate = 1m, Published = true, DisplayOrder = 1 };
        await currencies.InsertAsync(dkk);
        await currencies.InsertAsync(new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 0.1341m, Published = true, DisplayOrder = 2 });

        var languages = provider.GetRequiredService<IRepository<Language>>();
        await languages.InsertAsync(new Language { Name = "Dansk", LanguageCulture = "da-DK", UniqueSeoCode = "da", Published = true, DisplayOrder = 1 });
        await languages.InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 2 });

        // Unlike the admin that the nopCommerce installation creates, this customer gets no
        // customer roles and no password. Nothing in this seeding marks it as an administrator.
        await provider.GetRequiredService<IRepository<Customer>>().InsertAsync(new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Username = AdminEmail,
            Email = AdminEmail,
            FirstName = "Shop",
            LastName = "Admin",
            Active = true,
            CreatedOnUtc = DateTime.UtcNow
        });

        var emailAccount = new EmailAccount { Email = "shop@shop.test", DisplayName = "Webshop", Host = "127.0.0.1", Port = 25 };
        await provider.GetRequiredService<IRepository<EmailAccount>>().InsertAsync(emailAccount);
        await provider.GetRequiredService<IRepository<MessageTemplate>>().InsertAsync(new MessageTemplate
        {
            Name = MessageTemplateSystemNames.OrderCompletedCustomerNotification,
            Subject = "%Store.Name%. Your order completed",
            Body = "<p>Hello %Order.CustomerFullName%,</p><p>Your order #%Order.OrderNumber% has been completed.</p><p>%Store.Name%</p>",
            IsActive = true,
            EmailAccountId = emailAccount.Id
        });

        var products = provider.GetRequiredService<IRepository<Product>>();
        foreach (var (name, sku, price) in new[]
                 {
                     ("Coffee mug", "MUG-01", 99m), ("T-shirt", "TEE-01", 199m), ("Tea, 500 g", "TEA-500", 125m)
                 })
            await products.InsertAsync(new Product { Name = name, ShortDescription = name, Sku = sku, Price = price, Published = true });

        var settingService = provider.GetRequiredService<ISettingService>();
        await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = dkk.Id });
        await settingService.SaveSettingAsync(new EmailAccountSettings { DefaultEmailAccountId = emailAccount.Id });
        await settingService.SaveSettingAsync(new TaxSettings { TaxBasedOn = TaxBasedOn.BillingAddress });

        return true;
    }
}
