// Stand-in for the nopCommerce host: the admin area's widget zone names, written from the plug-in's calls.
namespace Nop.Web.Framework.Infrastructure;

/// <summary>
/// Names of the widget zones the admin pages render
/// </summary>
public static partial class AdminWidgetZones
{
    public static string OrderListButtons => "admin_order_list_buttons";

    public static string OrderDetailsButtons => "admin_order_details_buttons";

    public static string OrderDetailsBlock => "admin_order_details_block";
}
