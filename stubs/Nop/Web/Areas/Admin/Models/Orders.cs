// Stand-in for the nopCommerce host: the admin order page's model, written from the plug-in's calls.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Orders;

/// <summary>
/// The model of the admin order page, passed to its widget zones
/// </summary>
public partial record OrderModel : BaseNopEntityModel
{
}
