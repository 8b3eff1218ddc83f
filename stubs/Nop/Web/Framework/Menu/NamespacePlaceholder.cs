// Stand-in for the nopCommerce host: the namespace Nop.Web.Framework.Menu, which the plug-in imports but takes no type from.
namespace Nop.Web.Framework.Menu;

internal static class NamespacePlaceholder
{
}
