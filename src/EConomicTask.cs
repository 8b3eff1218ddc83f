/*
 * Runs as a nopCommerce scheduled task that calls the order export service and then purges old
 * plugin log records. Each run first confirms the plugin is installed and stops quietly if not.
 * The export and the purge each sit in their own try block, so a failed export still lets the
 * purge run, and every caught exception goes to the platform log under the plugin's system name.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.EConomicIntegration;

public class EConomicTask : IScheduleTask
{
    private readonly IPluginService _pluginService;
    private readonly IEConomicService _economicService;
    private readonly IEConomicLogService _logService;
    private readonly ILogger _logger;

    public EConomicTask(
        IPluginService pluginService,
        IEConomicService economicService,
        IEConomicLogService logService,
        ILogger logger)
    {
        _pluginService = pluginService;
        _economicService = economicService;
        _logService = logService;
        _logger = logger;
    }

    /// <summary>
    /// Executes the task — syncs unexported orders to e-conomic.
    /// </summary>
    public async Task ExecuteAsync()
    {
        // Check if plugin is installed
        try
        {
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(
                PluginLog.SystemName, LoadPluginsMode.InstalledOnly);

            // A null descriptor and one not marked installed both end the run before any export.
            if (descriptor is null || !descriptor.Installed)
                return;
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(PluginLog.SystemName, ex);
            // A failure in the lookup itself is handled like "not installed": it is logged and
            // neither the export nor the purge runs.
            return;
        }

        // Export orders
        try
        {
            await _economicService.ExportOrdersAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(PluginLog.SystemName, ex);
        }

        // Purge old log records
        try
        {
            await _logService.DeleteOldRecordsAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(PluginLog.SystemName, ex);
        }
    }
}
