// Stand-in for the nopCommerce host: the namespace Nop.Web.Areas.Admin.Factories, which the plug-in imports but takes no type from.
namespace Nop.Web.Areas.Admin.Factories;

internal static class NamespacePlaceholder
{
}
