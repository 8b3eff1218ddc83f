// Stand-in for the nopCommerce host: the namespace Nop.Web.Framework.Validators, which the plug-in imports but takes no type from.
namespace Nop.Web.Framework.Validators;

internal static class NamespacePlaceholder
{
}
