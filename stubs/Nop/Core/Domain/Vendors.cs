// Stand-in for the nopCommerce host: the namespace Nop.Core.Domain.Vendors, which the plug-in imports but takes no type from.
namespace Nop.Core.Domain.Vendors;

internal static class NamespacePlaceholder
{
}
