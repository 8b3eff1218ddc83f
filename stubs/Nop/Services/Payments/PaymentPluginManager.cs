// Stand-in for the nopCommerce host: the payment plug-in manager of a host with no payment plug-ins installed.
using Nop.Core.Domain.Customers;

namespace Nop.Services.Payments;

/// <summary>
/// The host has no payment method plug-ins: the list is empty and no system name loads one
/// </summary>
public partial class PaymentPluginManager : IPaymentPluginManager
{
    public virtual Task<IList<IPaymentMethod>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0) =>
        Task.FromResult<IList<IPaymentMethod>>(new List<IPaymentMethod>());

    public virtual Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) =>
        Task.FromResult<IPaymentMethod>(null);
}
