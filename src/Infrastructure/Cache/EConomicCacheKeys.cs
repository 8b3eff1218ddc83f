using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Infrastructure.Cache;

/// <summary>
/// Cache keys of the data read from e-conomic. Every key starts with <see cref="CachePrefixKey"/>,
/// so removing that prefix clears them all. {0} is the agreement key of the connection.
/// </summary>
public static class EConomicCacheKeys
{
    public const string CachePrefixKey = "MelveVo.EConomicIntegration.";

    /// <summary>The agreement's self resource.</summary>
    public static CacheKey SelfCacheKey => new($"{CachePrefixKey}self.{{0}}", CachePrefixKey);

    /// <summary>{1}: the product number in lower case; the value marks a product that exists.</summary>
    public static CacheKey ProductNumberCacheKey => new($"{CachePrefixKey}product.{{0}}.{{1}}", CachePrefixKey);

    /// <summary>{1}: the customer number; the value is the customer's layout number.</summary>
    public static CacheKey CustomerLayoutCacheKey => new($"{CachePrefixKey}customerlayout.{{0}}.{{1}}", CachePrefixKey);

    /// <summary>{1}: the e-mail address in lower case; the value is the customer number.</summary>
    public static CacheKey CustomerNumberCacheKey => new($"{CachePrefixKey}customer.{{0}}.{{1}}", CachePrefixKey);

    public static CacheKey VatZonesCacheKey => new($"{CachePrefixKey}vatzones.{{0}}", CachePrefixKey);

    public static CacheKey LayoutsCacheKey => new($"{CachePrefixKey}layouts.{{0}}", CachePrefixKey);

    public static CacheKey PaymentTermsCacheKey => new($"{CachePrefixKey}paymentterms.{{0}}", CachePrefixKey);

    public static CacheKey UnitsCacheKey => new($"{CachePrefixKey}units.{{0}}", CachePrefixKey);

    public static CacheKey ProductGroupsCacheKey => new($"{CachePrefixKey}productgroups.{{0}}", CachePrefixKey);

    public static CacheKey CustomerGroupsCacheKey => new($"{CachePrefixKey}customergroups.{{0}}", CachePrefixKey);
}
