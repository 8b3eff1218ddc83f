// Stand-in for the nopCommerce host: the namespace Nop.Web.Framework.Mvc.Routing, which the plug-in imports but takes no type from.
namespace Nop.Web.Framework.Mvc.Routing;

internal static class NamespacePlaceholder
{
}
