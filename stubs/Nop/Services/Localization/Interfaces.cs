// Stand-in for the nopCommerce host: localization and language services, written from the plug-in's calls and the host's needs.
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Domain.Localization;

namespace Nop.Services.Localization;

public partial interface ILocalizationService
{
    /// <summary>
    /// Gets a locale resource of the current language (the key itself when missing)
    /// </summary>
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>
    /// Gets a locale resource of a language (the key itself when missing)
    /// </summary>
    Task<string> GetResourceAsync(string resourceKey, int languageId);

    /// <summary>
    /// Gets the localized value of an entity's property, or the property's own value
    /// </summary>
    Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
        where TEntity : BaseEntity;

    /// <summary>
    /// Gets the resource of an enum value ("Enums.{type}.{value}"), or the value's name
    /// </summary>
    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;

    /// <summary>
    /// Adds or updates resources (name → value) in a language, or in every language when none is given
    /// </summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

    /// <summary>
    /// Deletes the resources whose names start with the prefix
    /// </summary>
    Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
}

public partial interface ILanguageService
{
    Task<Language> GetLanguageByIdAsync(int languageId);

    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
}
