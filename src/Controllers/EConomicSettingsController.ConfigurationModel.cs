/*
 * Builds the settings-page ConfigurationModel for one store scope, where 0 means the shared
 * settings. It loads the settings for that scope and, for a store scope, also the shared settings,
 * which supply the log-retention, debug and serial-number fields. Only when the scope's settings
 * count as connected does it fetch the agreement's lists from e-conomic. It then copies every
 * setting into the model and builds the dropdowns from enums, those lists and the installed
 * payment plug-ins. For a store scope it finishes by flagging which settings hold a store-specific
 * value.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Validators;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Models;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Controllers;

public partial class EConomicSettingsController : BaseAdminController
{
    public async Task<ConfigurationModel> GetConfigurationModelAsync(int storeScope = 0)
    {
        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeScope);

        // With a store scope the shared settings are loaded separately; at scope 0 both variables
        // refer to the same object.
        var mainSettings = storeScope > 0
            ? await _settingService.LoadSettingAsync<EConomicIntegrationSettings>()
            : settings;

        // Fetched up front because its text becomes the label of the "-1" entry placed first in
        // five dropdowns further down.
        var notConnectedWarning = await _localizationService.GetResourceAsync("Plugins.Misc.EConomicIntegration.Configuration.Overview.NotConnectedWarning");
        // The connection check uses the scope's own settings, so one store can be connected while
        // another is not.
        var isConnected = _economicService.IsConnected(settings);

        // When not connected, no call to e-conomic is made and an empty EConomicAgreementLists is
        // used, so the layout, terms, unit, group and VAT-zone lists start empty.
        var lists = isConnected ?
            await _economicService.GetListsAsync(settings, storeScope) :
            new EConomicAgreementLists();

        // Enums are carried as int ids because the form's dropdown values are strings of those
        // ints.
        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            Enabled = settings.Enabled,
            HasAppSecretToken = !string.IsNullOrWhiteSpace(settings.AppSecretToken),
            HasAgreementGrantToken = !string.IsNullOrWhiteSpace(settings.AgreementGrantToken),
            UseDemoAgreement = settings.UseDemoAgreement,
            IsConnected = isConnected,
            AgreementNumber = settings.AgreementNumber,
            CompanyName = settings.CompanyName,
            BaseCurrency = settings.BaseCurrency,
            ApplicationName = settings.ApplicationName,
            ConnectionCreatedOn = settings.ConnectionCreatedOnUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.ConnectionCreatedOnUtc.Value, DateTimeKind.Utc)
                    : (DateTime?) null,
            SetupWarnings = await PrepareWarningsAsync(isConnected, settings, lists, storeScope),
            ExportTriggerId = (int)settings.ExportTrigger,
            ExportFromDateUtc = settings.ExportFromDateUtc,
            SelectedExcludedPaymentMethods = (settings.ExcludedPaymentMethods ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            SkipZeroTotalOrders = settings.SkipZeroTotalOrders,
            MaxUploadAttempts = settings.MaxUploadAttempts,
            BookInvoices = settings.BookInvoices,
            InvoiceDateSourceId = (int)settings.InvoiceDateSource,
            ShippingDateSourceId = (int)settings.ShippingDateSource,
            DocumentLanguageId = (int)settings.DocumentLanguage,
            LayoutNumber = settings.LayoutNumber,
            PaidPaymentTermsNumber = settings.PaidPaymentTermsNumber,
            UnpaidPaymentTermsNumber = settings.UnpaidPaymentTermsNumber,
            UnitNumber = settings.UnitNumber,
            NotesHeading = settings.NotesHeading,
            NotesTextLine1 = settings.NotesTextLine1,
            NotesTextLine2 = settings.NotesTextLine2,
            CustomerModeId = (int)settings.CustomerMode,
            SharedCustomerNumber = settings.SharedCustomerNumber,
            SharedCustomerName = settings.SharedCustomerName,
            CustomerGroupNumber = settings.CustomerGroupNumber,
            UseCompanyAsCustomer = settings.UseCompanyAsCustomer,
            ProductModeId = (int)settings.ProductMode,
            ProductKeyId = (int)settings.ProductKey,
            ProductGroupNumberVat = settings.ProductGroupNumberVat,
            ProductGroupNumberNoVat = settings.ProductGroupNumberNoVat,
            ProductNumberGoods = settings.ProductNumberGoods,
            ProductNumberGoodsNoVat = settings.ProductNumberGoodsNoVat,
            ProductNumberShipping = settings.ProductNumberShipping,
            ProductNumberPaymentFee = settings.ProductNumberPaymentFee,
            ProductNumberGiftCard = settings.ProductNumberGiftCard,
            ProductNumberRounding = settings.ProductNumberRounding,
            DomesticVatZoneNumber = settings.DomesticVatZoneNumber,
            DomesticExemptVatZoneNumber = settings.DomesticExemptVatZoneNumber,
            EuVatZoneNumber = settings.EuVatZoneNumber,
            AbroadVatZoneNumber = settings.AbroadVatZoneNumber,
            UseCountryVatZones = settings.UseCountryVatZones,
            MarkOrdersPaid = settings.MarkOrdersPaid,
            SyncRefunds = settings.SyncRefunds,
            BookCreditNotes = settings.BookCreditNotes,
            VoidCancelledOrders = settings.VoidCancelledOrders,
            SendInvoiceEmail = settings.SendInvoiceEmail,
            AddInvoiceToOrderNotes = settings.AddInvoiceToOrderNotes,
            MessageTemplateId = (await _messageTemplateService.GetMessageTemplatesByNameAsync(MessageTemplateSystemNames.OrderCompletedCustomerNotification))
                .FirstOrDefault()?.Id ?? 0,
            LogRetentionDays = mainSettings.LogRetentionDays,
            showDebugInfo = mainSettings.showDebugInfo,
            SerialNumber = mainSettings.SerialNumber,
            LogModeId = (int)settings.LogMode,
            LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync(),
            StoreUrl = await _testDataPlugin.GetStoreUrlAsync(),
            TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd(),
        };

        // Each enum dropdown is built from the same saved value that was copied into the matching
        // Id field above.
        model.AvailableExportTriggers = await GetEnumSelectListAsync<ExportTrigger>(settings.ExportTrigger);
        model.AvailableInvoiceDateSources = await GetEnumSelectListAsync<InvoiceDateSource>(settings.InvoiceDateSource);
        model.AvailableShippingDateSources = await GetEnumSelectListAsync<ShippingDateSource>(settings.ShippingDateSource);
        model.AvailableDocumentLanguages = await GetEnumSelectListAsync<DocumentLanguage>(settings.DocumentLanguage);
        model.AvailableCustomerModes = await GetEnumSelectListAsync<CustomerMode>(settings.CustomerMode);
        model.AvailableProductModes = await GetEnumSelectListAsync<ProductMode>(settings.ProductMode);
        model.AvailableProductKeys = await GetEnumSelectListAsync<ProductKey>(settings.ProductKey);
        model.AvailableLogModes = await GetEnumSelectListAsync<IntegrationLogMode>(settings.LogMode);

        // Localized suffix for the payment-terms labels, such as the word after the credit-day
        // count.
        var daysText = await _localizationService.GetResourceAsync("Plugins.Misc.EConomicIntegration.Configuration.Orders.LogRetentionDays.Suffix");

        // Each e-conomic list is sorted by its number and shown as "number — name", with the
        // number as the value; for example layout 19 named "Standard" shows "19 — Standard" with
        // value "19".
        model.AvailableLayouts = lists.Layouts
            .OrderBy(layout => layout.LayoutNumber)
            .Select(layout => new SelectListItem($"{layout.LayoutNumber} — {layout.Name}", layout.LayoutNumber.ToString()))
            .ToList();

        model.AvailablePaymentTerms = lists.PaymentTerms
            .OrderBy(terms => terms.PaymentTermsNumber)
            .Select(terms => new SelectListItem($"{terms.PaymentTermsNumber} — {terms.Name} ({terms.DaysOfCredit} {daysText})", terms.PaymentTermsNumber.ToString()))
            .ToList();

        model.AvailableUnits = lists.Units
            .OrderBy(unit => unit.UnitNumber)
            .Select(unit => new SelectListItem($"{unit.UnitNumber} — {unit.Name}", unit.UnitNumber.ToString()))
            .ToList();

        model.AvailableCustomerGroups = lists.CustomerGroups
            .OrderBy(group => group.CustomerGroupNumber)
            .Select(group => new SelectListItem($"{group.CustomerGroupNumber} — {group.Name}", group.CustomerGroupNumber.ToString()))
            .ToList();

        model.AvailableProductGroups = lists.ProductGroups
            .OrderBy(group => group.ProductGroupNumber)
            .Select(group => new SelectListItem($"{group.ProductGroupNumber} — {group.Name}", group.ProductGroupNumber.ToString()))
            .ToList();

        // Only zones whose EnabledForCustomer is exactly false are dropped; all the others are
        // kept.
        model.AvailableVatZones = lists.VatZones
            .Where(zone => zone.EnabledForCustomer != false)
            .OrderBy(zone => zone.VatZoneNumber)
            .Select(zone => new SelectListItem($"{zone.VatZoneNumber} — {zone.Name}", zone.VatZoneNumber.ToString()))
            .ToList();

        // Each saved number goes through EnsureCurrentValueIncluded on the list its dropdown uses.
        // The paid and unpaid terms both use AvailablePaymentTerms, and both product-group
        // settings use AvailableProductGroups, so one list serves two dropdowns. These calls run
        // after sorting and before the "-1" entry is inserted.
        EnsureCurrentValueIncluded(model.AvailableLayouts, settings.LayoutNumber.ToString());
        EnsureCurrentValueIncluded(model.AvailablePaymentTerms, settings.PaidPaymentTermsNumber.ToString());
        EnsureCurrentValueIncluded(model.AvailablePaymentTerms, settings.UnpaidPaymentTermsNumber.ToString());
        EnsureCurrentValueIncluded(model.AvailableUnits, settings.UnitNumber.ToString());
        EnsureCurrentValueIncluded(model.AvailableCustomerGroups, settings.CustomerGroupNumber.ToString());
        EnsureCurrentValueIncluded(model.AvailableProductGroups, settings.ProductGroupNumberVat.ToString());
        EnsureCurrentValueIncluded(model.AvailableProductGroups, settings.ProductGroupNumberNoVat.ToString());

        // All four VAT-zone settings use the single AvailableVatZones list.
        foreach (var vatZoneNumber in new[] { settings.DomesticVatZoneNumber, settings.DomesticExemptVatZoneNumber, settings.EuVatZoneNumber, settings.AbroadVatZoneNumber })
            EnsureCurrentValueIncluded(model.AvailableVatZones, vatZoneNumber.ToString());

        // The "-1" entry labelled with the not-connected warning is put first in these five lists
        // whether or not the agreement is connected. The VAT-zone and payment-method lists get no
        // such entry.
        model.AvailableLayouts.Insert(0, new SelectListItem(notConnectedWarning, "-1"));
        model.AvailablePaymentTerms.Insert(0, new SelectListItem(notConnectedWarning, "-1"));
        model.AvailableUnits.Insert(0, new SelectListItem(notConnectedWarning, "-1"));
        model.AvailableCustomerGroups.Insert(0, new SelectListItem(notConnectedWarning, "-1"));
        model.AvailableProductGroups.Insert(0, new SelectListItem(notConnectedWarning, "-1"));

        // One entry per loaded payment plug-in, with its friendly name as text and its system name
        // as value, which is the form the excluded-methods setting stores.
        foreach (var paymentMethod in await _paymentPluginManager.LoadAllPluginsAsync())
            model.AvailablePaymentMethods.Add(new SelectListItem(paymentMethod.PluginDescriptor.FriendlyName, paymentMethod.PluginDescriptor.SystemName));

        // Each saved excluded name goes through EnsureCurrentValueIncluded, the same way as the
        // numeric settings above.
        foreach (var excluded in model.SelectedExcludedPaymentMethods)
            EnsureCurrentValueIncluded(model.AvailablePaymentMethods, excluded);

        // Repeated errors are collapsed and the rest joined with "||"; errors A, A and B give
        // "A||B". With no errors ListsError is not set.
        if (lists.Errors.Any())
            model.ListsError = string.Join("||", lists.Errors.Distinct());

        // Override flags are filled only for a store scope; each asks whether that store has its
        // own stored value for the setting. The fields ending in Id are checked against the enum
        // properties they came from. MessageTemplateId and the three shared-only fields have no
        // flag.
        if (storeScope > 0)
        {
            model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeScope);
            model.AppSecretToken_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AppSecretToken, storeScope);
            model.AgreementGrantToken_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AgreementGrantToken, storeScope);
            model.UseDemoAgreement_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseDemoAgreement, storeScope);
            model.ExportTriggerId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportTrigger, storeScope);
            model.ExportFromDateUtc_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportFromDateUtc, storeScope);
            model.ExcludedPaymentMethods_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExcludedPaymentMethods, storeScope);
            model.SkipZeroTotalOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipZeroTotalOrders, storeScope);
            model.MaxUploadAttempts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaxUploadAttempts, storeScope);
            model.BookInvoices_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BookInvoices, storeScope);
            model.InvoiceDateSourceId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceDateSource, storeScope);
            model.ShippingDateSourceId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShippingDateSource, storeScope);
            model.DocumentLanguageId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DocumentLanguage, storeScope);
            model.LayoutNumber_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LayoutNumber, storeScope);
            model.PaidPaymentTermsNumber_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PaidPaymentTermsNumber, storeScope);
            model.UnpaidPaymentTermsNumber_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UnpaidPaymentTermsNumber, storeScope);
            model.UnitNumber_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UnitNumber, storeScope);
            model.NotesHeading_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.NotesHeading, storeScope);
            model.NotesTextLine1_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.NotesTextLine1, storeScope);
            model.NotesTextLine2_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.NotesTextLine2, storeScope);
            model.CustomerModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CustomerMode, storeScope);
            model.SharedCustomerNumber_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SharedCustomerNumber, storeScope);
            model.SharedCustomerName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SharedCustomerName, storeScope);
            model.CustomerGroupNumber_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CustomerGroupNumber, storeScope);
            model.UseCompanyAsCustomer_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseCompanyAsCustomer, storeScope);
            model.ProductModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductMode, storeScope);
            model.ProductKeyId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductKey, storeScope);
            model.ProductGroupNumberVat_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductGroupNumberVat, storeScope);
            model.ProductGroupNumberNoVat_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductGroupNumberNoVat, storeScope);
            model.ProductNumberGoods_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductNumberGoods, storeScope);
            model.ProductNumberGoodsNoVat_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductNumberGoodsNoVat, storeScope);
            model.ProductNumberShipping_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductNumberShipping, storeScope);
            model.ProductNumberPaymentFee_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductNumberPaymentFee, storeScope);
            model.ProductNumberGiftCard_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductNumberGiftCard, storeScope);
            model.ProductNumberRounding_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductNumberRounding, storeScope);
            model.DomesticVatZoneNumber_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DomesticVatZoneNumber, storeScope);
            model.DomesticExemptVatZoneNumber_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DomesticExemptVatZoneNumber, storeScope);
            model.EuVatZoneNumber_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EuVatZoneNumber, storeScope);
            model.AbroadVatZoneNumber_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AbroadVatZoneNumber, storeScope);
            model.UseCountryVatZones_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseCountryVatZones, storeScope);
            model.MarkOrdersPaid_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MarkOrdersPaid, storeScope);
            model.SyncRefunds_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SyncRefunds, storeScope);
            model.BookCreditNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BookCreditNotes, storeScope);
            model.VoidCancelledOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.VoidCancelledOrders, storeScope);
            model.SendInvoiceEmail_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SendInvoiceEmail, storeScope);
            model.AddInvoiceToOrderNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AddInvoiceToOrderNotes, storeScope);
            model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogMode, storeScope);
        }

        return model;
    }
}
