// Stand-in for the nopCommerce host: MVC area names, written from the plug-in's calls.
namespace Nop.Web.Framework;

public static partial class AreaNames
{
    public const string ADMIN = "Admin";
}
