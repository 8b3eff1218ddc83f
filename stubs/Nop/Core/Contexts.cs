// Stand-in for the nopCommerce host: work, store and web contexts, written from the plug-in's calls.
using Nop.Core.Domain.Customers;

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
