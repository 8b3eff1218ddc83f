// Stand-in for the nopCommerce host: cache keys of the settings store, written from the plug-in's calls.
using Nop.Core.Caching;

namespace Nop.Services.Configuration;

public static partial class NopSettingsDefaults
{
    /// <summary>
    /// Key of the cached dictionary of all settings
    /// </summary>
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", NopEntityCacheDefaultsPrefix);

    /// <summary>
    /// Prefix of every settings cache key
    /// </summary>
    public const string NopEntityCacheDefaultsPrefix = "Nop.setting.";
}
