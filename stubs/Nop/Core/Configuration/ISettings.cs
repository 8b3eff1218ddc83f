// Stand-in for the nopCommerce host: the marker of settings classes, written from the plug-in's calls.
namespace Nop.Core.Configuration;

/// <summary>
/// Marks a class whose public properties are stored as settings
/// </summary>
public partial interface ISettings
{
}
