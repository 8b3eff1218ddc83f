// Stand-in for the nopCommerce host: payment method plug-ins and their manager, written from the plug-in's calls.
using Nop.Core.Domain.Customers;
using Nop.Services.Plugins;

namespace Nop.Services.Payments;

/// <summary>
/// A payment method plug-in
/// </summary>
public partial interface IPaymentMethod : IPlugin
{
}

/// <summary>
/// Loads payment method plug-ins
/// </summary>
public partial interface IPaymentPluginManager
{
    Task<IList<IPaymentMethod>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0);

    Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
}
