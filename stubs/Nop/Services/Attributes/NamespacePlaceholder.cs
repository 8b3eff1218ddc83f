// Stand-in for the nopCommerce host: the namespace Nop.Services.Attributes, which the plug-in imports but takes no type from.
namespace Nop.Services.Attributes;

internal static class NamespacePlaceholder
{
}
