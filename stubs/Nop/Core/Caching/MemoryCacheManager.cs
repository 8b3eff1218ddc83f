// Stand-in for the nopCommerce host: the application's memory cache with key templates and prefix removal.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;

namespace Nop.Core.Caching;

/// <summary>
/// Keeps values in memory for their key's cache time; keys are compared without case
/// </summary>
public partial class MemoryCacheManager : IStaticCacheManager
{
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresOnUtc)> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Formats one key argument: an entity by its identifier, a list by its items, anything else invariantly
    /// </summary>
    protected virtual object CreateCacheKeyParameter(object parameter)
    {
        // Lists become their items joined by commas (strings stay whole, since their case comes
        // first); nopCommerce instead hashes lists of ids or entities, so keys built from lists
        // differ from the host's.
        return parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id.ToString(CultureInfo.InvariantCulture),
            string text => text,
            IEnumerable items => string.Join(",", items.Cast<object>().Select(CreateCacheKeyParameter)),
            decimal number => number.ToString(CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => parameter.ToString()
        };
    }

    /// <summary>
    /// Fills a template's {0}, {1}... placeholders like string.Format
    /// </summary>
    protected virtual string FormatKey(string template, object[] parameters)
    {
        if (parameters == null || parameters.Length == 0)
            return template;

        return string.Format(CultureInfo.InvariantCulture, template, parameters.Select(CreateCacheKeyParameter).ToArray());
    }

    public virtual CacheKey PrepareKeyForDefaultCache(CacheKey cacheKeyTemplate, params object[] cacheKeyParameters)
    {
        var key = new CacheKey(FormatKey(cacheKeyTemplate.Key, cacheKeyParameters),
            cacheKeyTemplate.Prefixes.Select(prefix => FormatKey(prefix, cacheKeyParameters)).ToArray())
        {
            // Keeps the template's own cache time, where nopCommerce sets the configured default
            // cache time.
            CacheTime = cacheKeyTemplate.CacheTime
        };

        return key;
    }

    public virtual Task<T> GetAsync<T>(CacheKey key, T defaultValue = default)
    {
        if (key != null && _entries.TryGetValue(key.Key, out var entry))
        {
            if (entry.ExpiresOnUtc > DateTime.UtcNow && entry.Value is T value)
                return Task.FromResult(value);

            if (entry.ExpiresOnUtc <= DateTime.UtcNow)
                _entries.TryRemove(key.Key, out _);
        }

        return Task.FromResult(defaultValue);
    }

    public virtual Task SetAsync<T>(CacheKey key, T data)
    {
        if (key == null || key.CacheTime <= 0 || data == null)
            return Task.CompletedTask;

        _entries[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
        return Task.CompletedTask;
    }

    public virtual Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        if (cacheKey != null)
            _entries.TryRemove(FormatKey(cacheKey.Key, cacheKeyParameters), out _);

        return Task.CompletedTask;
    }

    public virtual Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        prefix = FormatKey(prefix ?? string.Empty, prefixParameters);

        foreach (var key in _entries.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
            _entries.TryRemove(key, out _);

        return Task.CompletedTask;
    }

    public virtual Task ClearAsync()
    {
        _entries.Clear();
        return Task.CompletedTask;
    }
}
