// Stands in for nopCommerce's Nop.Services.Directory (countries and currencies).
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public partial interface ICountryService
{
    Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
}

public partial class CountryService : ICountryService
{
    protected readonly IRepository<Country> _countryRepository;

    public CountryService(IRepository<Country> countryRepository)
    {
        _countryRepository = countryRepository;
    }

    public virtual async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
    {
        if (string.IsNullOrEmpty(twoLetterIsoCode))
            return null;

        // This stub trims and upper-cases the code before comparing. nopCommerce compares the code
        // as given and caches the result.
        var code = twoLetterIsoCode.Trim().ToUpperInvariant();

        return await _countryRepository.Table.Where(country => country.TwoLetterIsoCode.ToUpper() == code).FirstOrDefaultAsync();
    }
}

public partial interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);

    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);

    /// <summary>
    /// Converts an amount in the primary store currency to the target currency (by their rates)
    /// </summary>
    Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrencyCode);
}

public partial class CurrencyService : ICurrencyService
{
    protected readonly CurrencySettings _currencySettings;
    protected readonly IRepository<Currency> _currencyRepository;

    public CurrencyService(CurrencySettings currencySettings, IRepository<Currency> currencyRepository)
    {
        _currencySettings = currencySettings;
        _currencyRepository = currencyRepository;
    }

    public virtual async Task<Currency> GetCurrencyByIdAsync(int currencyId)
    {
        return await _currencyRepository.GetByIdAsync(currencyId);
    }

    public virtual async Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
    {
        if (string.IsNullOrEmpty(currencyCode))
            return null;

        var code = currencyCode.Trim().ToUpperInvariant();

        return await _currencyRepository.Table.Where(currency => currency.CurrencyCode.ToUpper() == code).FirstOrDefaultAsync();
    }

    public virtual async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrencyCode)
    {
        ArgumentNullException.ThrowIfNull(targetCurrencyCode);

        var primaryStoreCurrency = await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId)
            ?? throw new NopException("Primary store currency cannot be loaded");

        if (primaryStoreCurrency.Id == targetCurrencyCode.Id || amount == decimal.Zero)
            return amount;

        if (primaryStoreCurrency.Rate == decimal.Zero)
            throw new NopException($"Exchange rate not found for currency [{primaryStoreCurrency.Name}]");

        return amount / primaryStoreCurrency.Rate * targetCurrencyCode.Rate;
    }
}
