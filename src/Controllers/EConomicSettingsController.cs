using MelveVo.Plugin.Misc.EConomicIntegration;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Logger;
using MelveVo.Plugin.Misc.EConomicIntegration.Models;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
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

    private static string GetViewPath(string viewName)
    {
        return $"~/Plugins/{EConomicIntegrationDefaults.SystemName}/Views/{viewName}.cshtml";
    }

    private IActionResult ConfigurationRedirect()
    {
        return RedirectToAction("Configure", "EConomicSettings", new { area = AreaNames.ADMIN });
    }

    private static async Task<IList<SelectListItem>> BuildAgreementListAsync<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        return await EConomicApiEnumsExtensions.ToSelectListAsync(value, false);
    }

    private static void AddFallbackItem(IList<SelectListItem> items, string? value)
    {
        var normalizedValue = value;
        if (string.IsNullOrWhiteSpace(normalizedValue) || normalizedValue == "0" || items.Any(item =>
                string.Equals(item.Value, normalizedValue, StringComparison.InvariantCultureIgnoreCase)))
        {
            return;
        }

        items.Add(new SelectListItem($"{normalizedValue} (custom)", normalizedValue));
    }

    private static TEnum ParseEnum<TEnum>(int value, TEnum fallback) where TEnum : struct, Enum
    {
        return Enum.IsDefined(typeof(TEnum), value) ? (TEnum)(object)value : fallback;
    }

    private static string ApplyMobilePrefix(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value)
            ? fallback
            : CommonHelper.EnsureMaximumLength(value.Trim(), 25);
    }

    private async Task<IList<string>> PrepareConnectionStatusMessagesAsync(EConomicIntegrationSettings settings, int storeScope, EConomicAgreementLists? lists, bool isConnected)
    {
        var messages = new List<string>();

        if (!isConnected)
        {
            var statusMessage = settings.LastConnectionStatus switch
            {
                "ok" => await _localizationService.GetResourceAsync("Enums.MelveVo.Plugin.Misc.EConomicIntegration.Domain.EConomicConnectionState.Connected"),
                "demo" => await _localizationService.GetResourceAsync("Enums.MelveVo.Plugin.Misc.EConomicIntegration.Domain.EConomicConnectionState.Demo"),
                "error" => await _localizationService.GetResourceAsync("Enums.MelveVo.Plugin.Misc.EConomicIntegration.Domain.EConomicConnectionState.Error"),
                _ when !string.IsNullOrWhiteSpace(settings.GrantToken) || !string.IsNullOrWhiteSpace(settings.SecretToken) =>
                    await _localizationService.GetResourceAsync("Enums.MelveVo.Plugin.Misc.EConomicIntegration.Domain.EConomicConnectionState.Incomplete"),
                _ => null
            };

            if (!string.IsNullOrWhiteSpace(statusMessage))
            {
                messages.Add($"{await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.ConnectionStatus")}: {statusMessage}");
            }
        }

        if (settings.AutoProvisionOnNextTest)
        {
            messages.Add(await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.AutoProvision.Scheduled"));
        }

        if (settings.LastTestSent != DateTime.MinValue)
        {
            var testSentAt = await _dateTimeHelper.ConvertToUserTimeAsync(settings.LastTestSent, DateTimeKind.Utc);
            messages.Add($"{await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.LastTestSent")}: {testSentAt:g}");
        }

        if (settings.LastProvisioningRun != DateTime.MinValue)
        {
            var provisionedAt = await _dateTimeHelper.ConvertToUserTimeAsync(settings.LastProvisioningRun, DateTimeKind.Utc);
            messages.Add($"{await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.LastProvisioningRun")}: {provisionedAt:g}");
        }

        if (!string.IsNullOrWhiteSpace(settings.LastProvisioningResult))
        {
            messages.Add($"{await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.LastProvisioningResult")}: {settings.LastProvisioningResult}");
        }

        return messages;
    }

    private async Task<ConfigurationModel> PrepareConfigurationModelAsync(int storeScope)
    {
        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeScope);
        var isConnected = await _economicService.IsConnectedAsync(storeScope);
        var model = settings.ToModel<ConfigurationModel>();

        model.ActiveStoreScopeConfiguration = storeScope;
        model.IsConnected = isConnected;

        if (storeScope > 0)
        {
            model.TestAccount_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TestAccount, storeScope);
            model.GrantToken_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.GrantToken, storeScope);
            model.SecretToken_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SecretToken, storeScope);
            model.UseDemoAgreement_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseDemoAgreement, storeScope);
            model.EnableLogging_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EnableLogging, storeScope);
            model.PrivateNote_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PrivateNote, storeScope);
            model.HideOrderTotalsOnPdf_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.HideOrderTotalsOnPdf, storeScope);
            model.HideOrderItemPricesOnPdf_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.HideOrderItemPricesOnPdf, storeScope);
            model.HidePriceWithLabelOnPdf_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.HidePriceWithLabelOnPdf, storeScope);
            model.LetNoLabelForZeroCostPriceOnPdf_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LetNoLabelForZeroCostPriceOnPdf, storeScope);
            model.ShowProviderInProductCustomsFields_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShowProviderInProductCustomsFields, storeScope);
            model.HideProductItemDescriptionOnPdf_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.HideProductItemDescriptionOnPdf, storeScope);
            model.ShowIsTaxExemptOnPdf_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShowIsTaxExemptOnPdf, storeScope);
            model.ShipWithProductAccountNumber_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShipWithProductAccountNumber, storeScope);
            model.ExportTotalRoundingCorrection_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportTotalRoundingCorrection, storeScope);
            model.ExportTotalRoundingNickname_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportTotalRoundingNickname, storeScope);
            model.AllowDrafts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowDrafts, storeScope);
            model.SendStatus_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SendStatus, storeScope);
            model.QueueSendStatusForRetryIfOffline_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.QueueSendStatusForRetryIfOffline, storeScope);
            model.DefaultOrderComment_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultOrderComment, storeScope);
            model.EMailFilterPattern_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EMailFilterPattern, storeScope);
            model.EMailFilterPatternIsRegExPattern_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EMailFilterPatternIsRegExPattern, storeScope);
        }

        var lists = await TryGetAgreementListsAsync(settings, isConnected);

        foreach (var layoutItem in lists?.Layouts?.OrderBy(layout => layout.LayoutNumber)
                     .Select(layout => new SelectListItem($"{layout.LayoutNumber} - {layout.Name}", layout.LayoutNumber.ToString())) ?? [])
        {
            model.AvailableLayouts.Add(layoutItem);
        }

        model.AvailablePaymentTermsAccounts.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.UseGenericPaymentTerms"), string.Empty));
        foreach (var paymentTerms in lists?.PaymentTerms?.OrderBy(term => term.PaymentTermsNumber) ?? [])
        {
            model.AvailablePaymentTermsAccounts.Add(new SelectListItem($"{paymentTerms.PaymentTermsNumber} - {paymentTerms.Name}", paymentTerms.PaymentTermsNumber.ToString()));
        }

        model.AvailableProductAccountPriceTypes = await EConomicApiEnumsExtensions.ToSelectListAsync(default(ProductNumberPriceType), false);
        AddFallbackItem(model.AvailablePaymentTermsAccounts, model.PaymentTermsNumber.ToString());

        model.AvailableDefaultUnits.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.OrderLineDefault"), "0"));
        foreach (var unitItem in lists?.Units?.OrderBy(unit => unit.UnitNumber)
                     .Select(unit => new SelectListItem($"{unit.UnitNumber} - {unit.Name}", unit.UnitNumber.ToString())) ?? [])
        {
            model.AvailableDefaultUnits.Add(unitItem);
        }
        AddFallbackItem(model.AvailableDefaultUnits, model.DefaultUnitNumberForProducts.ToString());

        model.AvailableStoreAccountNumbers.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.UseGenericStoreAccount"), "0"));
        foreach (var customerGroupItem in lists?.CustomerGroups?.OrderBy(group => group.CustomerGroupNumber)
                     .Select(group => new SelectListItem($"{group.CustomerGroupNumber} - {group.Name}", group.CustomerGroupNumber.ToString())) ?? [])
        {
            model.AvailableStoreAccountNumbers.Add(customerGroupItem);
        }
        AddFallbackItem(model.AvailableStoreAccountNumbers, model.StoreAccountNumber.ToString());

        foreach (var productGroupItem in lists?.ProductGroups?.OrderBy(group => group.ProductGroupNumber)
                     .Select(group => new SelectListItem($"{group.ProductGroupNumber} - {group.Name}", group.ProductGroupNumber.ToString())) ?? [])
        {
            model.AvailableProductAccountNumbersPerGroup.Add(productGroupItem);
        }
        AddFallbackItem(model.AvailableProductAccountNumbersPerGroup, model.DefaultProductAccountNumberOfProducts.ToString());

        model.AvailableVatZones = new List<SelectListItem>();
        foreach (var vatZoneItem in lists?.VatZones?.Where(zone => zone.IsUsable).OrderBy(zone => zone.VatZoneNumber)
                     .Select(zone => new SelectListItem($"{zone.VatZoneNumber} - {zone.Name}", zone.VatZoneNumber.ToString())) ?? [])
        {
            model.AvailableVatZones.Add(vatZoneItem);
        }
        AddFallbackItem(model.AvailableVatZones, model.DefaultVatZone.ToString());

        model.AvailableLogLevels = await EConomicApiEnumsExtensions.ToSelectListAsync(model.SelectedFileLogLevel, false);

        model.AvailablePdfContentPlacements = await EConomicApiEnumsExtensions.ToSelectListAsync(model.SelectedPdfContentPlacement, false);

        model.AvailableAttachmentFalbaks = await EConomicApiEnumsExtensions.ToSelectListAsync(model.SelectedAttachmentFalback, false);

        model.AvailableEmailFilterPatternRecipients = await EConomicApiEnumsExtensions.ToSelectListAsync(model.SelectedEmailFilterPatternRecipient, false);

        model.ConnectionStatusMessages = await PrepareConnectionStatusMessagesAsync(settings, storeScope, lists, isConnected);
        model.PendingRefundsPendingCount = await _invoiceBuilder.GetPendingRefundCountAsync(null);
        model.LastRefundSyncRun = settings.LastRefundSyncRun;
        model.LastRefundSyncResult = settings.LastRefundSyncResult;

        return model;
    }

    private async Task<EConomicAgreementLists?> TryGetAgreementListsAsync(EConomicIntegrationSettings settings, bool isConnected)
    {
        if (!isConnected)
        {
            return null;
        }

        try
        {
            return await _economicService.GetAgreementListsAsync();
        }
        catch (Exception exception)
        {
            await _zendatraLogger.ZENDATRAWarningAsync($"Failed to load e-conomic agreement lists for configuration page: {exception.Message}", exception);
            return null;
        }
    }

    private async Task<(bool ConnectionChanged, int PreviousAgreementNumber)> SaveSettingsAsync(ConfigurationModel model, int storeScope)
    {
        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeScope);
        var previousAgreementNumber = settings.AgreementGrantToken?.AgreementNumber ?? 0;
        var previousActive = settings.Active;
        var previousMigrationState = settings.MigrationStatus;

        settings.Active = model.Active;
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Active, model.Active_OverrideForStore, storeScope, false);
        settings.MobilePrefix = ApplyMobilePrefix(model.MobilePrefix, EConomicIntegrationDefaults.SupportedMobilePrefix);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MobilePrefix, model.MobilePrefix_OverrideForStore, storeScope, false);
        settings.UseSsl = model.UseSsl;
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseSsl, model.UseSsl_OverrideForStore, storeScope, false);

        if ((storeScope == 0
                || await _settingService.SettingExistsAsync(settings, x => x.TestAccount, storeScope))
            && (settings.TestAccount ?? string.Empty) != (model.TestAccount ?? string.Empty))
        {
            settings.TestAccount = model.TestAccount;
            await _settingService.ClearCacheAsync();
        }

        if ((storeScope == 0
                || await _settingService.SettingExistsAsync(settings, x => x.GrantToken, storeScope))
            && (settings.GrantToken ?? string.Empty) != (model.GrantToken ?? string.Empty))
        {
            settings.GrantToken = model.GrantToken;
            await _settingService.ClearCacheAsync();
        }

        if ((storeScope == 0
                || await _settingService.SettingExistsAsync(settings, x => x.SecretToken, storeScope))
            && (settings.SecretToken ?? string.Empty) != (model.SecretToken ?? string.Empty))
        {
            settings.SecretToken = model.SecretToken;
            await _settingService.ClearCacheAsync();
        }

        await _settingService.SaveSettingAsync(settings, x => x.LayoutNumber, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.PaymentTermsNumber, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.DefaultUnitNumberForProducts, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.StoreAccountNumber, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.DefaultProductAccountNumberOfProducts, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.DefaultVatZone, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.ProductAccountPriceType, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.AutoCreateMissingProducts, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.UseDemoAgreement, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.EnableLogging, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.SelectedFileLogLevel, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.PrivateNote, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.HideOrderTotalsOnPdf, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.HideOrderItemPricesOnPdf, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.HidePriceWithLabelOnPdf, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.LetNoLabelForZeroCostPriceOnPdf, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.ShowProviderInProductCustomsFields, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.HideProductItemDescriptionOnPdf, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.ShowIsTaxExemptOnPdf, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.ShipWithProductAccountNumber, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.ExportTotalRoundingCorrection, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.ExportTotalRoundingNickname, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.AllowDrafts, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.SendStatus, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.QueueSendStatusForRetryIfOffline, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.PendingRefundExportEnabled, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.DefaultOrderComment, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.PdfContentPlacement, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.AttachmentFalback, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.EMailFilterPattern, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.EMailFilterPatternRecipient, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.EMailFilterPatternIsRegExPattern, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.AutoProvisionOnNextTest, storeScope, false);

        if (storeScope > 0)
        {
            await _settingService.DeleteSettingAsync(settings, x => x.AgreementGrantToken, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.Identity, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.MigrationStatus, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.LastConnectionCheck, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.LastConnectionStatus, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.LastConnectionMessage, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.AgreementFesAccessGranted, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.AgreementFesStatusCode, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.RequestedScopesFingerprint, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.GrantedScopesFingerprint, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.DeniedScopes, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.FesConfiguredScopes, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.FesConfigurationSnapshot, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.LastTestSent, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.LastProvisioningRun, storeScope);
            await _settingService.DeleteSettingAsync(settings, x => x.LastProvisioningResult, storeScope);
        }

        if (!settings.Active)
        {
            settings.LayoutNumber = 0;
            settings.StoreAccountNumber = 0;
            settings.DefaultUnitNumberForProducts = 0;
            settings.DefaultProductAccountNumberOfProducts = 0;
            settings.DefaultVatZone = 0;
            settings.ProductAccountPriceType = (int)ProductNumberPriceType.Gross;
            settings.AutoCreateMissingProducts = false;
            settings.AutoProvisionOnNextTest = false;
        }

        settings.PaymentTermsNumber = (int)ParseEnum(model.PaymentTermsNumber, EConomicPaymenttermsPaymentTermsType.DueDate);
        settings.SelectedFileLogLevel = (int)ParseEnum(model.SelectedFileLogLevel, LogLogLevel.Debug);
        settings.PdfContentPlacement = (int)ParseEnum(model.PdfContentPlacement, PdfPlacementNamePrefixes.After);
        settings.AttachmentFalback = (int)ParseEnum(model.AttachmentFalback, AttachmentFallback.FilenameAndBinaryContent);

        if (settings.EnableLogging)
        {
            settings.FileLogPath = _zendatraLogger.Configure();
            NopStaticLogger.Trace();
        }
        else
        {
            settings.FileLogPath = null;
            NopStaticLogger.TraceOff();
        }

        if (!settings.Active)
        {
            settings.AgreementGrantToken = null;
            settings.Identity = null;
            settings.MigrationStatus = EConomicMigrationState.NotStarted;
            settings.LastConnectionCheck = DateTime.MinValue;
            settings.LastConnectionStatus = null;
            settings.LastConnectionMessage = null;
            settings.GrantedScopesFingerprint = null;
            settings.DeniedScopes = null;
            settings.AgreementFesAccessGranted = false;
            settings.AgreementFesStatusCode = null;
            settings.LastTestSent = DateTime.MinValue;
            settings.LastProvisioningRun = DateTime.MinValue;
            settings.LastProvisioningResult = null;
        }

        var coreConfigurationChanged = settings.Active != previousActive || settings.MigrationStatus != previousMigrationState;

        await _settingService.SaveSettingAsync(settings, x => x.AgreementGrantToken, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.Identity, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.MigrationStatus, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.LastConnectionCheck, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.LastConnectionStatus, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.LastConnectionMessage, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.GrantedScopesFingerprint, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.DeniedScopes, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.AgreementFesAccessGranted, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.AgreementFesStatusCode, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.LastTestSent, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.LastProvisioningRun, storeScope, false);
        await _settingService.SaveSettingAsync(settings, x => x.LastProvisioningResult, storeScope, false);

        await _settingService.ClearCacheAsync();

        return (coreConfigurationChanged, previousAgreementNumber);
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var model = await PrepareConfigurationModelAsync(storeScope);

        await PrepareResources();

        return View(GetViewPath(nameof(Configure)), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        if (!ModelState.IsValid)
        {
            return await Configure();
        }

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var (connectionChanged, previousAgreementNumber) = await SaveSettingsAsync(model, storeScope);
        await _testDataPlugin.RefreshRegisterAsync();

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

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
        var (_, previousAgreementNumber) = await SaveSettingsAsync(model, storeScope);

        await CleanupPreviousAgreementAsync(storeScope, previousAgreementNumber);

        return ConfigurationRedirect();
    }

    [HttpPost, ActionName("Configure")]
    [FormValueRequired("disconnect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Disconnect()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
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
        await SaveSettingsAsync(model, storeScope);

        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeScope);
        if (settings.UseDemoAgreement)
        {
            _notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.CreateProducts.NotAvailableInDemo"));
            return ConfigurationRedirect();
        }

        var (created, existing, failed, details) = await _economicService.CreateMissingProductsAsync(storeScope);
        var message = string.Format(await _localizationService.GetResourceAsync("Plugins.Payments.EConomic.CreateProducts.Completed"),
            created,
            existing,
            failed,
            details ?? string.Empty);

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

            if (runResult.Errors.Any())
            {
                message += $" {string.Join(" ", runResult.Errors)}";
            }

            return Json(new { success = !runResult.Errors.Any(), message });
        }
        catch (Exception ex)
        {
            return Json(new { success = false, message = $"Manual run failed: {ex.Message}" });
        }
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RestoreDefaultResources()
    {
        try
        {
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
        _zendatraLogger.ClearLogFile();
        return ConfigurationRedirect();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> GetLogFile()
    {
        var bytes = await _zendatraLogger.ReadAllBytesAsync();
        if (bytes is not null)
        {
            return File(bytes, "text/plain", _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath()));
        }

        return ConfigurationRedirect();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ExtendTrial()
    {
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
