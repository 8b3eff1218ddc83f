// Stand-in for the nopCommerce host: the namespace Nop.Services.Gdpr, which the plug-in imports but takes no type from.
namespace Nop.Services.Gdpr;

internal static class NamespacePlaceholder
{
}
