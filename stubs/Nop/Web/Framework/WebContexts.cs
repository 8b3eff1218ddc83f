// Stand-in for the nopCommerce host: the work context (the host's one admin), the store context (store scope) and the web helper.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Services.Customers;
using Nop.Services.Stores;

namespace Nop.Web.Framework;

/// <summary>
/// The current customer is the host's one admin: the customer of the configuration key "Nop:AdminCustomerId", else the first customer
/// </summary>
public partial class WebWorkContext : IWorkContext
{
    public const string AdminCustomerIdKey = "Nop:AdminCustomerId";

    private readonly IConfiguration _configuration;
    private readonly ICustomerService _customerService;
    private Customer _cachedCustomer;

    public WebWorkContext(ICustomerService customerService, IConfiguration configuration = null)
    {
        _customerService = customerService;
        _configuration = configuration;
    }

    public virtual async Task<Customer> GetCurrentCustomerAsync()
    {
        if (_cachedCustomer != null)
            return _cachedCustomer;

        if (int.TryParse(_configuration?[AdminCustomerIdKey], out var customerId) && customerId > 0)
            _cachedCustomer = await _customerService.GetCustomerByIdAsync(customerId);

        // With no customers this gives null, whereas nopCommerce's work context creates a guest
        // customer when it finds none.
        _cachedCustomer ??= (await _customerService.GetCustomersAsync()).FirstOrDefault();
        return _cachedCustomer;
    }
}

/// <summary>
/// The store scope comes from the query ("storeScope") or the cookie ("nop.storescope"); 0 when absent or unknown
/// </summary>
public partial class WebStoreContext : IStoreContext
{
    public const string StoreScopeCookieName = "nop.storescope";
    public const string StoreScopeQueryName = "storeScope";
    private const string StoreScopeItemKey = "nop.storescope.set";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IStoreService _storeService;

    public WebStoreContext(IHttpContextAccessor httpContextAccessor, IStoreService storeService)
    {
        _httpContextAccessor = httpContextAccessor;
        _storeService = storeService;
    }

    /// <summary>
    /// nopCommerce reads the scope from the current customer's stored attribute and gives 0 while
    /// there are fewer than two stores; this stub reads the request and gives a known store's id
    /// even when there is only one store.
    /// </summary>
    public virtual async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        var httpContext = _httpContextAccessor?.HttpContext;
        if (httpContext == null)
            return 0;

        string value;
        if (httpContext.Items.TryGetValue(StoreScopeItemKey, out var set))
            value = Convert.ToString(set);
        else if (httpContext.Request.Query.TryGetValue(StoreScopeQueryName, out var query))
            value = query.ToString();
        else
            value = httpContext.Request.Cookies[StoreScopeCookieName];

        if (!int.TryParse(value, out var storeId) || storeId <= 0)
            return 0;

        return await _storeService.GetStoreByIdAsync(storeId) != null ? storeId : 0;
    }

    public virtual async Task<Store> GetCurrentStoreAsync()
    {
        var stores = await _storeService.GetAllStoresAsync();
        var host = _httpContextAccessor?.HttpContext?.Request.Host.Value;

        // nopCommerce matches the request host against each store's host values; this stub matches
        // it against the authority of the store's Url.
        return stores.FirstOrDefault(store => !string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(store.Url)
                   && Uri.TryCreate(store.Url, UriKind.Absolute, out var url)
                   && string.Equals(url.Authority, host, StringComparison.OrdinalIgnoreCase))
               ?? stores.FirstOrDefault();
    }

    public virtual Task SetActiveStoreScopeConfigurationAsync(int storeId)
    {
        var httpContext = _httpContextAccessor?.HttpContext;
        if (httpContext == null)
            return Task.CompletedTask;

        storeId = Math.Max(storeId, 0);
        httpContext.Items[StoreScopeItemKey] = storeId;
        httpContext.Response.Cookies.Append(StoreScopeCookieName, storeId.ToString(),
            new CookieOptions { HttpOnly = true, IsEssential = true, Expires = DateTimeOffset.UtcNow.AddYears(1) });

        return Task.CompletedTask;
    }
}

/// <summary>
/// The store's location is the request's scheme, host and base path
/// </summary>
public partial class WebHelper : IWebHelper
{
    public const string FallbackStoreLocation = "http://127.0.0.1/";

    private readonly IHttpContextAccessor _httpContextAccessor;

    public WebHelper(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public virtual string GetStoreLocation()
    {
        var request = _httpContextAccessor?.HttpContext?.Request;
        if (request == null || !request.Host.HasValue)
            return FallbackStoreLocation;

        return $"{request.Scheme}://{request.Host}{request.PathBase}".TrimEnd('/') + "/";
    }
}
