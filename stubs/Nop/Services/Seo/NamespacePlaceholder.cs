// Stand-in for the nopCommerce host: the namespace Nop.Services.Seo, which the plug-in imports but takes no type from.
namespace Nop.Services.Seo;

internal static class NamespacePlaceholder
{
}
