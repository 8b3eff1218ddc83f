/*
 * Admin configuration controller for the EConomic integration plugin. Every action needs the
 * manage-settings permission, and most end by redirecting back to the Configure page. The
 * Configure form posts to one URL, and the name of the submitted button picks the handler: save,
 * test connection, disconnect, reload lists or create products. Handlers that take the form model
 * first store it through SaveSettingsBlockAsync, then act on the stored settings through
 * IEConomicService. Trial, licence and register calls go through TestDataPlugin, and log access
 * goes through ZENDATRALogger.
 */
using MelveVo.Plugin.Misc.EConomicIntegration;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Logger;
using MelveVo.Plugin.Misc.EConomicIntegration.Models;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Infrastructure;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Controllers;

public partial class EConomicSettingsController : BaseAdminController
{
    private readonly EConomicInvoiceBuilder _invoiceBuilder;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IEConomicService _economicService;
    private readonly ILocalizationService _localizationService;
    private readonly IMessageTemplateService _messageTemplateService;
    private readonly INopFileProvider _fileProvider;
    private readonly INotificationService _notificationService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreContext _storeContext;
    private readonly TestDataPlugin _testDataPlugin;

    // SaveSettingsBlockAsync names the setting service this way.
    private ISettingService settingService => _settingService;

    public EConomicSettingsController(EConomicInvoiceBuilder invoiceBuilder,
        ZENDATRALogger zendatraLogger,
        IDateTimeHelper dateTimeHelper,
        IEConomicService economicService,
        ILocalizationService localizationService,
        IMessageTemplateService messageTemplateService,
        INopFileProvider fileProvider,
        INotificationService notificationService,
        IPaymentPluginManager paymentPluginManager,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext,
        TestDataPlugin testDataplugin)
    {
        _invoiceBuilder = invoiceBuilder;
        _zendatraLogger = zendatraLogger;
        _dateTimeHelper = dateTimeHelper;
        _economicService = economicService;
        _localizationService = localizationService;
        _messageTemplateService = messageTemplateService;
        _fileProvider = fileProvider;
        _notificationService = notificationService;
        _paymentPluginManager = paymentPluginManager;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _testDataPlugin = testDataplugin;
    }

    #region Private methods

    /// <summary>
    /// Builds the virtual path of a Razor view inside the plugin folder; for example "Configure"
    /// gives ~/Plugins/Misc.EConomicIntegration/Views/Configure.cshtml.
    /// </summary>
    private static string GetViewPath(string viewName)
    {
        return $"~/Plugins/Misc.EConomicIntegration/Views/{viewName}.cshtml";
    }

    /// <summary>
    /// Handlers that change state return here, so the browser ends on a GET of the configuration
    /// page and a refresh does not resend the form.
    /// </summary>
    private IActionResult ConfigurationRedirect()
    {
        return RedirectToAction("Configure", "EConomicSettings", new { area = AreaNames.ADMIN });
    }

    /// <summary>
    /// Keeps a stored value selectable when the loaded list lacks it, so a dropdown does not show
    /// another entry in its place. With items A and B, value "c" adds "c (custom)", while value "b"
    /// matches without regard to case and adds nothing. A null, blank or "0" value also adds
    /// nothing. The list is changed in place.
    /// </summary>
    private static void EnsureCurrentValueIncluded(IList<SelectListItem> items, string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value == "0" || items.Any(item =>
                string.Equals(item.Value, value, StringComparison.InvariantCultureIgnoreCase)))
        {
            return;
        }

        items.Add(new SelectListItem($"{value} (custom)", value));
    }

    private static TEnum ParseEnumOrDefault<TEnum>(int value, TEnum fallback) where TEnum : struct, Enum
    {
        // Enum.IsDefined throws when the value's type differs from the enum's underlying type, so
        // TEnum must be backed by int. A number with no named member yields the fallback, for
        // example 5 for an enum of 0 to 2, or an unnamed flag combination.
        return Enum.IsDefined(typeof(TEnum), value) ? (TEnum)(object)value : fallback;
    }

    private static string NormalizeProductNumber(string? value, string fallback)
    {
        // A null or blank input returns the fallback as given, with no trimming or length check.
        // Otherwise the value is trimmed and cut to EConomicDefaults.MaxProductNumberLength, so "
        // P-100 " becomes "P-100".
        return string.IsNullOrWhiteSpace(value)
            ? fallback
            : CommonHelper.EnsureMaximumLength(value.Trim(), EConomicDefaults.MaxProductNumberLength);
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        // Settings are read for the store chosen in the admin scope selector, where 0 means all
        // stores.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var model = await GetConfigurationModelAsync(storeScope);

        // The licence notice is raised after the model is built, so it shows on this same render.
        await NotifyAboutLicenceAsync();

        return View(GetViewPath(nameof(Configure)), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        if (!ModelState.IsValid)
        {
            // Invalid input runs the GET action again, which rebuilds the model from stored
            // settings. Nothing is saved, and the page shows the stored values, not the posted
            // ones.
            return await Configure();
        }

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // SaveSettingsBlockAsync reports whether the connection settings changed and returns the
        // agreement number held before the save, so the old agreement can still be cleaned up
        // afterwards.
        var (connectionChanged, previousAgreementNumber) = await SaveSettingsBlockAsync(storeScope, model);
        // The register refresh runs after the save and before any cleanup of the old agreement.
        await _testDataPlugin.RefreshRegisterAsync();

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

        // Cleanup of the old agreement runs only when the connection settings changed; a plain
        // save leaves it alone.
        if (connectionChanged)
        {
            await CleanupPreviousAgreementAsync(storeScope, previousAgreementNumber);
        }

        return ConfigurationRedirect();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("testconnection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> TestConnection(ConfigurationModel model)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // Unlike Configure, this handler discards the changed flag and runs cleanup on every test,
        // using the agreement number held before this save.
        var (_, previousAgreementNumber) = await SaveSettingsBlockAsync(storeScope, model);

        await CleanupPreviousAgreementAsync(storeScope, previousAgreementNumber);

        return ConfigurationRedirect();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("disconnect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Disconnect()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The service returns a flag and a message. The message is shown only on failure, and
        // success shows a localized text instead.
        var (success, message) = await _economicService.DisconnectAsync(storeScope);
        if (!success)
        {
            _notificationService.ErrorNotification(message);
            return ConfigurationRedirect();
        }

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.DisconnectedSuccess"));
        return ConfigurationRedirect();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("reloadlists")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ReloadLists()
    {
        // Only the service cache is cleared here; the posted form is not saved.
        await _economicService.ClearCacheAsync();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.ReloadedLists"));
        return ConfigurationRedirect();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("createproducts")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> CreateProducts(ConfigurationModel model)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The form is saved first, so the demo check below reads the value just submitted rather
        // than the older stored one.
        await SaveSettingsBlockAsync(storeScope, model);

        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeScope);
        // In demo mode no products are created and the user gets a warning instead.
        if (settings.UseDemoAgreement)
        {
            _notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.CreateProducts.NotAvailableInDemo"));
            return ConfigurationRedirect();
        }

        var (created, existing, failed, details) = await _economicService.CreateMissingProductsAsync(storeScope);
        // The localized template receives four arguments: the created, existing and failed counts,
        // then the details, with null details turned into an empty string.
        var message = string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.CreateProducts.Completed"),
            created,
            existing,
            failed,
            details ?? string.Empty);

        // Any failure, even one among many created products, shows the whole summary as an error.
        if (failed > 0)
        {
            _notificationService.ErrorNotification(message);
        }
        else
        {
            _notificationService.SuccessNotification(message);
        }

        return ConfigurationRedirect();
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ManualRunTask()
    {
        try
        {
            var runResult = await _economicService.ExportOrdersAsync(null, true);
            string message;
            // A busy run that processed nothing shows only the busy text. IsBusy with Processed 0
            // gives that text alone, while IsBusy with Processed 4 gives the counts followed by
            // the busy text.
            if (runResult.IsBusy && runResult.Processed == 0)
            {
                message = await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.ManualRun.Busy");
            }
            else
            {
                message = string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.ManualRun.Completed"),
                    runResult.Processed,
                    runResult.Succeeded,
                    runResult.Failed,
                    runResult.Skipped,
                    runResult.DocumentsSent,
                    runResult.RefundsCreated,
                    runResult.OrdersMarkedPaid);

                if (runResult.IsBusy)
                {
                    message += $" {await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.ManualRun.Busy")}";
                }
            }

            // Error strings are appended, joined by spaces, and any error sets success to false
            // even when some orders succeeded.
            if (runResult.Errors.Any())
            {
                message += $" {string.Join(" ", runResult.Errors)}";
            }

            return Json(new { success = !runResult.Errors.Any(), message });
        }
        catch (Exception ex)
        {
            // An exception becomes a JSON failure instead of an error page, so the caller gets the
            // same result shape in both cases.
            return Json(new { success = false, message = $"Manual run failed: {ex.Message}" });
        }
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RestoreDefaultResources()
    {
        try
        {
            // A failure is shown as an error notification instead of being thrown, and the
            // redirect happens either way.
            await InstallLocaleResources.InstallAsync();
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.Logger.RestoreResourceKeys.Success"));
        }
        catch (Exception exception)
        {
            await _notificationService.ErrorNotificationAsync(exception);
        }

        return ConfigurationRedirect();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public IActionResult ClearLogFile()
    {
        // The log is cleared and the user returns to the page with no notification.
        _zendatraLogger.ClearLogFile();
        return ConfigurationRedirect();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> GetLogFile()
    {
        var bytes = await _zendatraLogger.ReadAllBytesAsync();
        // A null read means there is nothing to download, so the user is sent back to the
        // configuration page. Otherwise the bytes are served as plain text, named after the log
        // file path.
        if (bytes is not null)
        {
            return File(bytes, "text/plain", _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath()));
        }

        return ConfigurationRedirect();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ExtendTrial()
    {
        // On failure, errors are shown only when TestDataPlugin reports some, so a failure with no
        // errors redirects with no message. On success the text from Result() is shown.
        if (!await _testDataPlugin.RenewTrialPeriodAsync())
        {
            if (_testDataPlugin.HasErrors())
            {
                foreach (var error in _testDataPlugin.GetErrors())
                {
                    _notificationService.ErrorNotification(error);
                }
            }
        }
        else
        {
            _notificationService.SuccessNotification(_testDataPlugin.Result());
        }

        return ConfigurationRedirect();
    }
    #endregion
}
