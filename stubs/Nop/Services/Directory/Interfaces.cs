// Stand-in for the nopCommerce host: country and currency services, written from the plug-in's calls and the host's needs.
using Nop.Core.Domain.Directory;

namespace Nop.Services.Directory;

public partial interface ICountryService
{
    Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false);

    Task<Country> GetCountryByIdAsync(int countryId);

    // the host's members

    Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);

    Task InsertCountryAsync(Country country);
}

public partial interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);

    // the host's members

    Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false);

    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);

    Task InsertCurrencyAsync(Currency currency);
}
