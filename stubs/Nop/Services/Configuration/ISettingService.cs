// Stand-in for the nopCommerce host: the settings store, written from the plug-in's calls.
using System.Linq.Expressions;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;

namespace Nop.Services.Configuration;

/// <summary>
/// Loads and saves settings classes and single settings, per store (store 0 = all stores)
/// </summary>
public partial interface ISettingService
{
    /// <summary>
    /// Loads a settings class; a store's own values override the values for all stores
    /// </summary>
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    /// <summary>
    /// Saves every property of a settings class for a store
    /// </summary>
    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

    /// <summary>
    /// Saves one property of a settings class for a store
    /// </summary>
    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        int storeId = 0, bool clearCache = true) where T : ISettings, new();

    /// <summary>
    /// Saves one property for the store scope when it is overridden there (or the scope is all stores), else deletes the store's value
    /// </summary>
    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    /// <summary>
    /// Gets whether the store has its own value of the property
    /// </summary>
    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new();

    /// <summary>
    /// Deletes the store's value of one property
    /// </summary>
    Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new();

    /// <summary>
    /// Deletes every stored value of a settings class, in every store
    /// </summary>
    Task DeleteSettingAsync<T>() where T : ISettings, new();

    /// <summary>
    /// Sets a single setting by key
    /// </summary>
    Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);

    /// <summary>
    /// Gets a single setting by key, or defaultValue
    /// </summary>
    Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);

    /// <summary>
    /// Clears the settings cache
    /// </summary>
    Task ClearCacheAsync();
}
