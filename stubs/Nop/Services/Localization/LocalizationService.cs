// Stand-in for the nopCommerce host: locale resources per language over the LocaleStringResource table, and languages.
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

/// <summary>
/// Locale resources per language; the default language is the first one (by display order)
/// </summary>
public partial class LocalizationService : ILocalizationService
{
    /// <summary>
    /// Key of the cached resources of a language ({0} = language id)
    /// </summary>
    public static CacheKey LocaleResourcesCacheKey => new("Nop.lsr.all.{0}", LocaleResourcesPrefix);

    public const string LocaleResourcesPrefix = "Nop.lsr.";

    private readonly ILanguageService _languageService;
    private readonly IRepository<LocaleStringResource> _localeStringResourceRepository;
    private readonly IStaticCacheManager _staticCacheManager;
    private int? _defaultLanguageId;

    public LocalizationService(ILanguageService languageService,
        IRepository<LocaleStringResource> localeStringResourceRepository,
        IStaticCacheManager staticCacheManager)
    {
        _languageService = languageService;
        _localeStringResourceRepository = localeStringResourceRepository;
        _staticCacheManager = staticCacheManager;
    }

    /// <summary>
    /// Gets the identifier of the default language (0 when there is none)
    /// </summary>
    protected virtual async Task<int> GetDefaultLanguageIdAsync()
    {
        _defaultLanguageId ??= (await _languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id
            ?? (await _languageService.GetAllLanguagesAsync(showHidden: true)).FirstOrDefault()?.Id;

        return _defaultLanguageId ?? 0;
    }

    /// <summary>
    /// Gets the resources of a language by lower-case name
    /// </summary>
    protected virtual async Task<IDictionary<string, string>> GetAllResourceValuesAsync(int languageId)
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(LocaleResourcesCacheKey, languageId);
        var cached = await _staticCacheManager.GetAsync<IDictionary<string, string>>(key);
        if (cached != null)
            return cached;

        var resources = await _localeStringResourceRepository.GetAllAsync(query =>
            query.Where(resource => resource.LanguageId == languageId).OrderBy(resource => resource.Id));
        var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resource in resources)
            dictionary[resource.ResourceName.Trim()] = resource.ResourceValue;

        await _staticCacheManager.SetAsync(key, dictionary);
        return dictionary;
    }

    /// <summary>
    /// Uses the first published language by display order, or a hidden one when none is published;
    /// nopCommerce uses the current customer's working language.
    /// </summary>
    public virtual async Task<string> GetResourceAsync(string resourceKey) =>
        await GetResourceAsync(resourceKey, await GetDefaultLanguageIdAsync());

    public virtual async Task<string> GetResourceAsync(string resourceKey, int languageId)
    {
        if (string.IsNullOrEmpty(resourceKey))
            return string.Empty;

        if (languageId == 0)
            languageId = await GetDefaultLanguageIdAsync();

        var resources = await GetAllResourceValuesAsync(languageId);
        // A missing key comes back as is, without the warning that nopCommerce logs for it.
        return resources.TryGetValue(resourceKey.Trim(), out var value) ? value : resourceKey;
    }

    public virtual Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
        where TEntity : BaseEntity
    {
        ArgumentNullException.ThrowIfNull(entity);

        // the host keeps no localized properties: the entity's own value is the value of every language
        return Task.FromResult(returnDefaultValue ? keySelector.Compile()(entity) : default);
    }

    public virtual async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
    {
        if (!typeof(TEnum).IsEnum)
            throw new ArgumentException("T must be an enumerated type");

        var resourceName = $"Enums.{typeof(TEnum).FullName}.{enumValue}";
        // With no language given, this stub falls back to its default language rather than the
        // working language that nopCommerce uses.
        var result = await GetResourceAsync(resourceName, languageId ?? 0);

        return string.IsNullOrEmpty(result) || result == resourceName ? enumValue.ToString() : result;
    }

    public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        ArgumentNullException.ThrowIfNull(resources);

        var languageIds = languageId.HasValue
            ? new List<int> { languageId.Value }
            : (await _languageService.GetAllLanguagesAsync(showHidden: true)).Select(language => language.Id).ToList();

        foreach (var id in languageIds)
        {
            var existing = (await _localeStringResourceRepository.GetAllAsync(query => query.Where(resource => resource.LanguageId == id)))
                .GroupBy(resource => resource.ResourceName.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var (name, value) in resources)
            {
                if (existing.TryGetValue(name.Trim(), out var resource))
                {
                    if (resource.ResourceValue == value)
                        continue;

                    resource.ResourceValue = value;
                    await _localeStringResourceRepository.UpdateAsync(resource);
                }
                else
                {
                    resource = new LocaleStringResource { LanguageId = id, ResourceName = name.Trim(), ResourceValue = value };
                    await _localeStringResourceRepository.InsertAsync(resource);
                    existing[resource.ResourceName] = resource;
                }
            }
        }

        await _staticCacheManager.RemoveByPrefixAsync(LocaleResourcesPrefix);
    }

    public virtual async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
    {
        if (string.IsNullOrEmpty(resourceNamePrefix))
            return;

        var prefix = resourceNamePrefix.Trim().ToLowerInvariant();
        await _localeStringResourceRepository.DeleteAsync(resource =>
            (languageId == null || resource.LanguageId == languageId.Value) && resource.ResourceName.ToLower().StartsWith(prefix));

        await _staticCacheManager.RemoveByPrefixAsync(LocaleResourcesPrefix);
    }
}

/// <summary>
/// Languages, ordered by display order
/// </summary>
public partial class LanguageService : ILanguageService
{
    private readonly IRepository<Language> _languageRepository;

    public LanguageService(IRepository<Language> languageRepository)
    {
        _languageRepository = languageRepository;
    }

    public virtual Task<Language> GetLanguageByIdAsync(int languageId) => _languageRepository.GetByIdAsync(languageId);

    /// <summary>
    /// The storeId is ignored here; nopCommerce keeps only the languages mapped to that store when
    /// it is above zero.
    /// </summary>
    public virtual Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
        _languageRepository.GetAllAsync(query => query
            .Where(language => showHidden || language.Published)
            .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id));
}
