// Stand-in for the nopCommerce host: the namespace Nop.Core.Domain.Gdpr, which the plug-in imports but takes no type from.
namespace Nop.Core.Domain.Gdpr;

internal static class NamespacePlaceholder
{
}
