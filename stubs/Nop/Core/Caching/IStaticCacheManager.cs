// Stand-in for the nopCommerce host: the host's cache, written from the plug-in's calls.
namespace Nop.Core.Caching;

/// <summary>
/// The cache shared by the whole application
/// </summary>
public partial interface IStaticCacheManager
{
    /// <summary>
    /// Fills the key template's placeholders with the arguments; the result keeps the default cache time
    /// </summary>
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKeyTemplate, params object[] cacheKeyParameters);

    /// <summary>
    /// Gets a cached value, or defaultValue when the key is not cached
    /// </summary>
    Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);

    /// <summary>
    /// Caches a value for the key's cache time
    /// </summary>
    Task SetAsync<T>(CacheKey key, T data);

    /// <summary>
    /// Removes the entry of the key (a template when parameters are given)
    /// </summary>
    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <summary>
    /// Removes every entry whose key starts with the prefix (a template when parameters are given)
    /// </summary>
    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);

    /// <summary>
    /// Removes every entry
    /// </summary>
    Task ClearAsync();
}
