// Stand-in for the nopCommerce host: the namespace Nop.Services.Shipping.Date, which the plug-in imports but takes no type from.
namespace Nop.Services.Shipping.Date;

internal static class NamespacePlaceholder
{
}
