// Stands in for the nopCommerce host: the admin list of plug-ins with install and uninstall.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;

namespace NopHost.Areas.Admin.Controllers;

public class PluginController : BaseAdminController
{
    private readonly INotificationService _notificationService;
    private readonly PluginManager _pluginManager;

    public PluginController(INotificationService notificationService, PluginManager pluginManager)
    {
        _notificationService = notificationService;
        _pluginManager = pluginManager;
    }

    public IActionResult List() => View(_pluginManager.Descriptors);

    [HttpPost]
    public async Task<IActionResult> Install(string systemName)
    {
        try
        {
            // nopCommerce only prepares the change here and applies it after a restart; this stub
            // reports the plug-in as installed or uninstalled at once.
            await _pluginManager.InstallAsync(systemName);
            _notificationService.SuccessNotification($"The plug-in {systemName} is installed");
        }
        catch (Exception exception)
        {
            await _notificationService.ErrorNotificationAsync(exception);
        }

        return RedirectToAction("List");
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        try
        {
            await _pluginManager.UninstallAsync(systemName);
            _notificationService.SuccessNotification($"The plug-in {systemName} is uninstalled");
        }
        catch (Exception exception)
        {
            await _notificationService.ErrorNotificationAsync(exception);
        }

        return RedirectToAction("List");
    }
}
