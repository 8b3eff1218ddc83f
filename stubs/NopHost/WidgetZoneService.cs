// Stands in for the nopCommerce host: which view components the installed widget plug-ins render in a widget zone.
using Nop.Services.Cms;
using Nop.Services.Plugins;

namespace NopHost;

/// <summary>
/// A widget zone and the data its view components get
/// </summary>
public record WidgetZoneModel(string WidgetZone, object AdditionalData = null);

/// <summary>
/// Finds the view components of a widget zone
/// </summary>
public class WidgetZoneService
{
    private readonly IPluginService _pluginService;

    public WidgetZoneService(IPluginService pluginService)
    {
        _pluginService = pluginService;
    }

    /// <summary>
    /// Gets the view component of every installed widget plug-in whose zones contain the zone
    /// </summary>
    public async Task<IList<Type>> GetViewComponentsAsync(string widgetZone)
    {
        var components = new List<Type>();
        foreach (var descriptor in await _pluginService.GetPluginDescriptorsAsync<IWidgetPlugin>())
        {
            var plugin = descriptor.Instance<IWidgetPlugin>();
            if (plugin != null && (await plugin.GetWidgetZonesAsync()).Contains(widgetZone))
                components.Add(plugin.GetWidgetViewComponent(widgetZone));
        }

        return components;
    }
}
