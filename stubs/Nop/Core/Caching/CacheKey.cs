// Stand-in for the nopCommerce host: a cache key template, written from the plug-in's calls.
namespace Nop.Core.Caching;

/// <summary>
/// A cache key, possibly a template with {0}, {1}... placeholders, and the prefixes it can be removed by
/// </summary>
public partial class CacheKey
{
    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes.AddRange(prefixes.Where(prefix => !string.IsNullOrEmpty(prefix)));
    }

    /// <summary>
    /// Gets or sets the key (or the key template)
    /// </summary>
    public string Key { get; protected set; }

    /// <summary>
    /// Gets the prefixes (or prefix templates) of the key
    /// </summary>
    public List<string> Prefixes { get; protected set; } = new();

    /// <summary>
    /// Gets or sets the time the entry is kept, in minutes
    /// </summary>
    public int CacheTime { get; set; } = 60;
}
