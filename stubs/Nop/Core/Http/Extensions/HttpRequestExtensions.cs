// Stand-in for the nopCommerce host: the namespace Nop.Core.Http.Extensions, which the plug-in imports but takes no type from.
namespace Nop.Core.Http.Extensions;

internal static class NamespacePlaceholder
{
}
