// Stand-in for the nopCommerce host: work, store and web contexts, written from the plug-in's calls and the host's needs.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;

namespace Nop.Core;

/// <summary>
/// The current request's customer
/// </summary>
public partial interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();
}

/// <summary>
/// The current store and the admin's store scope
/// </summary>
public partial interface IStoreContext
{
    /// <summary>
    /// Gets the store the admin has chosen for settings (0 = all stores)
    /// </summary>
    Task<int> GetActiveStoreScopeConfigurationAsync();

    // the host's members

    /// <summary>
    /// Gets the store of the request (the store whose URL matches the request's host, else the first store)
    /// </summary>
    Task<Store> GetCurrentStoreAsync();

    /// <summary>
    /// Sets the admin's store scope (0 = all stores) for this request and the following ones (the host's store-scope switch)
    /// </summary>
    Task SetActiveStoreScopeConfigurationAsync(int storeId);
}

/// <summary>
/// Web helpers
/// </summary>
public partial interface IWebHelper
{
    /// <summary>
    /// Gets the store's base URL, ending with "/"
    /// </summary>
    string GetStoreLocation();
}
