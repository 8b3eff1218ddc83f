// Stand-in for the nopCommerce host: the namespace Nop.Core.Domain.Logging, which the plug-in imports but takes no type from.
namespace Nop.Core.Domain.Logging;

internal static class NamespacePlaceholder
{
}
