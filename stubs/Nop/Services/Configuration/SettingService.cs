// Stand-in for the nopCommerce host: the settings store over the Setting table (keys "typename.propertyname" in lower case, per store).
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

/// <summary>
/// Loads and saves settings; a store's own value overrides the value for all stores (store 0)
/// </summary>
public partial class SettingService : ISettingService
{
    private readonly IRepository<Setting> _settingRepository;
    private readonly IStaticCacheManager _staticCacheManager;

    public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
    {
        _settingRepository = settingRepository;
        _staticCacheManager = staticCacheManager;
    }

    /// <summary>
    /// A cached copy of a stored setting
    /// </summary>
    protected sealed record SettingForCaching(int Id, string Name, string Value, int StoreId);

    /// <summary>
    /// Gets every setting grouped by its lower-case key
    /// </summary>
    protected virtual async Task<IDictionary<string, IList<SettingForCaching>>> GetAllSettingsDictionaryAsync()
    {
        var cached = await _staticCacheManager.GetAsync<IDictionary<string, IList<SettingForCaching>>>(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        if (cached != null)
            return cached;

        var settings = await _settingRepository.GetAllAsync(query => query.OrderBy(setting => setting.Name).ThenBy(setting => setting.StoreId));
        var dictionary = settings
            .GroupBy(setting => setting.Name.Trim().ToLowerInvariant())
            .ToDictionary(group => group.Key,
                group => (IList<SettingForCaching>)group.Select(setting => new SettingForCaching(setting.Id, setting.Name, setting.Value, setting.StoreId)).ToList());

        await _staticCacheManager.SetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, dictionary);
        return dictionary;
    }

    /// <summary>
    /// Gets the key of a settings class's property: "typename.propertyname" in lower case
    /// </summary>
    public virtual string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector)
        where TSettings : ISettings, new()
    {
        if (keySelector.Body is not MemberExpression { Member: PropertyInfo propertyInfo })
            throw new ArgumentException($"Expression '{keySelector}' does not refer to a property", nameof(keySelector));

        return GetSettingKey(typeof(TSettings), propertyInfo.Name);
    }

    protected static string GetSettingKey(Type settingsType, string propertyName) =>
        $"{settingsType.Name}.{propertyName}".ToLowerInvariant();

    protected static IEnumerable<PropertyInfo> GetSettingProperties(Type settingsType) =>
        settingsType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0);

    /// <summary>
    /// Converts a stored string to the type, invariantly
    /// </summary>
    protected static object ConvertFromString(string value, Type type)
    {
        if (type == typeof(string))
            return value;

        var converter = TypeDescriptor.GetConverter(type);
        if (!converter.CanConvertFrom(typeof(string)))
            return null;

        if (string.IsNullOrEmpty(value) && Nullable.GetUnderlyingType(type) == null && type.IsValueType)
            return Activator.CreateInstance(type);

        return converter.ConvertFrom(null, CultureInfo.InvariantCulture, value);
    }

    /// <summary>
    /// Converts a value to its stored string, invariantly
    /// </summary>
    protected static string ConvertToString(object value)
    {
        if (value == null)
            return string.Empty;

        return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value) ?? string.Empty;
    }

    public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
    {
        var settings = new T();

        foreach (var property in GetSettingProperties(typeof(T)))
        {
            var key = GetSettingKey(typeof(T), property.Name);
            var value = await GetSettingByKeyAsync<string>(key, null, storeId, true);
            if (value == null)
                continue;

            var converter = TypeDescriptor.GetConverter(property.PropertyType);
            if (property.PropertyType != typeof(string) && !converter.CanConvertFrom(typeof(string)))
                continue;

            try
            {
                property.SetValue(settings, ConvertFromString(value, property.PropertyType));
            }
            catch (Exception exception) when (exception is FormatException or NotSupportedException or ArgumentException)
            {
                // a value that no longer fits the property keeps the class's default
            }
        }

        return settings;
    }

    public virtual async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in GetSettingProperties(typeof(T)))
        {
            var converter = TypeDescriptor.GetConverter(property.PropertyType);
            if (property.PropertyType != typeof(string) && !converter.CanConvertFrom(typeof(string)))
                continue;

            await SetSettingAsync(GetSettingKey(typeof(T), property.Name), property.GetValue(settings), property.PropertyType, storeId, false);
        }

        await ClearCacheAsync();
    }

    public virtual async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        var key = GetSettingKey(settings, keySelector);
        var value = keySelector.Compile()(settings);
        await SetSettingAsync(key, value, typeof(TPropType), storeId, clearCache);
    }

    public virtual async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
        else
            await DeleteSettingAsync(settings, keySelector, storeId, clearCache);
    }

    public virtual async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
    {
        var key = GetSettingKey(settings, keySelector);
        return await GetSettingByKeyAsync<string>(key, null, storeId) != null;
    }

    public virtual Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new() => DeleteSettingAsync(settings, keySelector, storeId, true);

    protected virtual async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId, bool clearCache)
        where T : ISettings, new()
    {
        var key = GetSettingKey(settings, keySelector);
        await _settingRepository.DeleteAsync(setting => setting.Name.ToLower() == key && setting.StoreId == storeId);

        if (clearCache)
            await ClearCacheAsync();
    }

    public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        // Every stored key starting with the class name and a dot is deleted, including keys of
        // properties the class no longer has; nopCommerce deletes only the keys of the class's
        // current properties.
        var prefix = typeof(T).Name.ToLowerInvariant() + ".";
        await _settingRepository.DeleteAsync(setting => setting.Name.ToLower().StartsWith(prefix));
        await ClearCacheAsync();
    }

    public virtual Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true) =>
        SetSettingAsync(key, value, typeof(T), storeId, clearCache);

    /// <summary>
    /// Inserts or updates the store's value of a key
    /// </summary>
    protected virtual async Task SetSettingAsync(string key, object value, Type type, int storeId, bool clearCache)
    {
        ArgumentNullException.ThrowIfNull(key);
        key = key.Trim().ToLowerInvariant();
        var valueStr = ConvertToString(value);

        var setting = (await _settingRepository.GetAllAsync(query =>
            query.Where(item => item.Name.ToLower() == key && item.StoreId == storeId))).FirstOrDefault();

        if (setting != null)
        {
            setting.Value = valueStr;
            await _settingRepository.UpdateAsync(setting);
        }
        else
            await _settingRepository.InsertAsync(new Setting { Name = key, Value = valueStr, StoreId = storeId });

        if (clearCache)
            await ClearCacheAsync();
    }

    public virtual async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        if (string.IsNullOrEmpty(key))
            return defaultValue;

        key = key.Trim().ToLowerInvariant();
        var settings = await GetAllSettingsDictionaryAsync();
        if (!settings.TryGetValue(key, out var byStore))
            return defaultValue;

        var setting = byStore.FirstOrDefault(item => item.StoreId == storeId);
        if (setting == null && storeId > 0 && loadSharedValueIfNotFound)
            setting = byStore.FirstOrDefault(item => item.StoreId == 0);

        if (setting == null)
            return defaultValue;

        return (T)ConvertFromString(setting.Value, typeof(T));
    }

    public virtual async Task ClearCacheAsync() =>
        await _staticCacheManager.RemoveByPrefixAsync(NopSettingsDefaults.NopEntityCacheDefaultsPrefix);
}
