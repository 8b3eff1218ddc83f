// Stand-in for the nopCommerce host: the attribute that keeps a posted string untrimmed, written from the plug-in's calls.
namespace Nop.Web.Framework.Mvc;

/// <summary>
/// Marks a model property whose posted value the host's binder must not trim
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed partial class NoTrimAttribute : Attribute
{
}
