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

    /// <summary>
    /// The languageId is ignored here, so names sort unlocalized; nopCommerce sorts by the
    /// localized name when a language is given.
    /// </summary>
    public virtual Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false) =>
        _countryRepository.GetAllAsync(query => query
            .Where(country => showHidden || country.Published)
            .OrderBy(country => country.DisplayOrder).ThenBy(country => country.Name));

    public virtual Task<Country> GetCountryByIdAsync(int countryId) => _countryRepository.GetByIdAsync(countryId);
}

public partial class CurrencyService : ICurrencyService
{
    private readonly IRepository<Currency> _currencyRepository;

    public CurrencyService(IRepository<Currency> currencyRepository)
    {
        _currencyRepository = currencyRepository;
    }

    public virtual Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);
}
