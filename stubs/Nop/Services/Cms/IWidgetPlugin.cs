// Stand-in for the nopCommerce host: widget plug-ins, written from the plug-in's calls.
using Nop.Services.Plugins;

namespace Nop.Services.Cms;

/// <summary>
/// A plug-in that renders view components in widget zones
/// </summary>
public partial interface IWidgetPlugin : IPlugin
{
    bool HideInWidgetList { get; }

    Task<IList<string>> GetWidgetZonesAsync();

    /// <summary>
    /// Gets the view component type rendered in the zone
    /// </summary>
    Type GetWidgetViewComponent(string widgetZone);
}
