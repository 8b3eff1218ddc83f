// Stand-in for the nopCommerce host: the namespace Nop.Services.Tax, which the plug-in imports but takes no type from.
namespace Nop.Services.Tax;

internal static class NamespacePlaceholder
{
}
