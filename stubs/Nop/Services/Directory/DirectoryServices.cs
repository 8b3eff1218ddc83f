// Stand-in for the nopCommerce host: countries and currencies over their tables.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public partial class CountryService : ICountryService
{
    private readonly IRepository<Country> _countryRepository;

    public CountryService(IRepository<Country> countryRepository)
    {
        _countryRepository = countryRepository;
    }

    public virtual Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false) =>
        _countryRepository.GetAllAsync(query => query
            .Where(country => showHidden || country.Published)
            .OrderBy(country => country.DisplayOrder).ThenBy(country => country.Name));

    public virtual Task<Country> GetCountryByIdAsync(int countryId) => _countryRepository.GetByIdAsync(countryId);

    public virtual async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
    {
        if (string.IsNullOrEmpty(twoLetterIsoCode))
            return null;

        var code = twoLetterIsoCode.Trim().ToUpperInvariant();
        return (await _countryRepository.GetAllAsync(query => query.Where(country => country.TwoLetterIsoCode.ToUpper() == code))).FirstOrDefault();
    }

    public virtual Task InsertCountryAsync(Country country) => _countryRepository.InsertAsync(country);
}

public partial class CurrencyService : ICurrencyService
{
    private readonly IRepository<Currency> _currencyRepository;

    public CurrencyService(IRepository<Currency> currencyRepository)
    {
        _currencyRepository = currencyRepository;
    }

    public virtual Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

    public virtual Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false) =>
        _currencyRepository.GetAllAsync(query => query
            .Where(currency => showHidden || currency.Published)
            .OrderBy(currency => currency.DisplayOrder).ThenBy(currency => currency.Id));

    public virtual async Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
    {
        if (string.IsNullOrEmpty(currencyCode))
            return null;

        var code = currencyCode.Trim().ToUpperInvariant();
        return (await _currencyRepository.GetAllAsync(query => query.Where(currency => currency.CurrencyCode.ToUpper() == code))).FirstOrDefault();
    }

    public virtual Task InsertCurrencyAsync(Currency currency) => _currencyRepository.InsertAsync(currency);
}
