// Stand-in for the nopCommerce host: country and currency services, written from the plug-in's calls.
using Nop.Core.Domain.Directory;

namespace Nop.Services.Directory;

public partial interface ICountryService
{
    Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false);

    Task<Country> GetCountryByIdAsync(int countryId);
}

public partial interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);
}
