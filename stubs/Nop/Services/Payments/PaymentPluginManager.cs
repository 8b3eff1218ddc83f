// Stand-in for the nopCommerce host: the payment plug-in manager of a host with its two offline payment
// methods installed (check / money order and manual processing), as a new shop has them.
using Nop.Core.Domain.Customers;
using Nop.Services.Plugins;

namespace Nop.Services.Payments;

/// <summary>
/// An installed offline payment method: it has a descriptor and nothing else to do here
/// </summary>
public partial class OfflinePaymentMethod : BasePlugin, IPaymentMethod
{
}

/// <summary>
/// Loads the host's payment methods
/// </summary>
public partial class PaymentPluginManager : IPaymentPluginManager
{
    private static readonly (string SystemName, string FriendlyName)[] _methods =
    [
        ("Payments.CheckMoneyOrder", "Check / Money Order"),
        ("Payments.Manual", "Credit Card (manual processing)")
    ];

    private static IPaymentMethod Create((string SystemName, string FriendlyName) method, int displayOrder) =>
        new OfflinePaymentMethod
        {
            PluginDescriptor = new PluginDescriptor
            {
                SystemName = method.SystemName,
                FriendlyName = method.FriendlyName,
                Group = "Payment methods",
                DisplayOrder = displayOrder,
                Installed = true
            }
        };

    public virtual Task<IList<IPaymentMethod>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0) =>
        Task.FromResult<IList<IPaymentMethod>>(_methods.Select(Create).ToList());

    public virtual Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) =>
        Task.FromResult(_methods.Select(Create).FirstOrDefault(method =>
            string.Equals(method.PluginDescriptor.SystemName, systemName, StringComparison.InvariantCultureIgnoreCase)));
}
