// Stands in for nopCommerce's installation of the host database (tables of the host entities, required rows).
using LinqToDB;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Configuration;

namespace Nop.Data;

public static partial class NopDataInstaller
{
    /// <summary>
    /// Creates the missing tables of the host's own entities (every BaseEntity type of the stand-in assembly),
    /// each named after its type
    /// </summary>
    public static void CreateHostTables(NopDataProvider dataProvider)
    {
        var entityTypes = typeof(BaseEntity).Assembly.GetTypes()
            .Where(type => typeof(BaseEntity).IsAssignableFrom(type) && type is { IsAbstract: false, IsClass: true });

        foreach (var entityType in entityTypes)
            dataProvider.CreateTableIfNotExists(entityType);
    }

    /// <summary>
    /// Adds the rows a shop needs when they are missing: a store with the URL, a language, currencies (PLN primary),
    /// Poland, the customer roles Administrators/Registered/Guests and the administrator; saves the host settings
    /// </summary>
    public static async Task InstallRequiredDataAsync(IServiceProvider serviceProvider, string storeUrl = "http://127.0.0.1:5080/")
    {
        using var scope = serviceProvider.CreateScope();
        var services = scope.ServiceProvider;

        var languageRepository = services.GetRequiredService<IRepository<Language>>();
        Language language = null;
        if (!await languageRepository.Table.AnyAsync())
        {
            language = new Language { Name = "Polski", LanguageCulture = "pl-PL", UniqueSeoCode = "pl", Published = true, DisplayOrder = 1 };
            await languageRepository.InsertAsync(language);
        }

        var storeRepository = services.GetRequiredService<IRepository<Store>>();
        if (!await storeRepository.Table.AnyAsync())
        {
            await storeRepository.InsertAsync(new Store
            {
                Name = "Your store name",
                Url = storeUrl.TrimEnd('/') + "/",
                DisplayOrder = 1,
                DefaultLanguageId = language?.Id ?? 0
            });
        }

        var settingService = services.GetRequiredService<ISettingService>();
        var currencyRepository = services.GetRequiredService<IRepository<Currency>>();
        if (!await currencyRepository.Table.AnyAsync())
        {
            var primary = new Currency { Name = "Polish zloty", CurrencyCode = "PLN", Rate = 1M, Published = true, DisplayOrder = 1 };
            await currencyRepository.InsertAsync(primary);
            await currencyRepository.InsertAsync(new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 0.23M, Published = true, DisplayOrder = 2 });
            await currencyRepository.InsertAsync(new Currency { Name = "Czech koruna", CurrencyCode = "CZK", Rate = 5.8M, Published = true, DisplayOrder = 3 });

            await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = primary.Id });
        }

        var countryRepository = services.GetRequiredService<IRepository<Country>>();
        if (!await countryRepository.Table.AnyAsync())
            await countryRepository.InsertAsync(new Country { Name = "Poland", TwoLetterIsoCode = "PL", ThreeLetterIsoCode = "POL", Published = true });

        var roleRepository = services.GetRequiredService<IRepository<CustomerRole>>();
        // Only three system customer roles are ensured here. The nopCommerce installation also
        // creates the ForumModerators and Vendors roles.
        foreach (var systemName in new[] { NopCustomerDefaults.AdministratorsRoleName, NopCustomerDefaults.RegisteredRoleName, NopCustomerDefaults.GuestsRoleName })
        {
            if (!await roleRepository.Table.AnyAsync(role => role.SystemName == systemName))
                await roleRepository.InsertAsync(new CustomerRole { Name = systemName, SystemName = systemName, Active = true, IsSystemRole = true });
        }

        //creates the administrator
        await services.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();

        if (await settingService.GetSettingByKeyAsync<string>("taxsettings.defaulttaxrate") == null)
            await settingService.SaveSettingAsync(new TaxSettings());
        if (await settingService.GetSettingByKeyAsync<string>("customersettings.hashedpasswordformat") == null)
            await settingService.SaveSettingAsync(new CustomerSettings());
    }
}
