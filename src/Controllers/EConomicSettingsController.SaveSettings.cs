/*
 * Saves the Settings tab: the submitted model is normalized into the loaded settings object, then
 * each property is written to the default scope or per store under nopCommerce's override rules.
 * Before the tokens and the demo flag are overwritten, they are compared with the stored values. A
 * change in any of them sets the stored agreement number to 0 and clears the integration service's
 * cache. Every save passes false for clearCache, so the settings cache is cleared once at the end.
 * The returned tuple tells the caller whether the agreement changed and which agreement number was
 * in effect before this save.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Controllers;

/// <summary>
/// Holds the logic for handling data entry and the flow for the Settings tab
/// in the Admin UI.
/// </summary>
public partial class EConomicSettingsController : BaseAdminController
{
    /// <summary>
    /// Persists the submitted Settings tab values for the active admin store scope.
    /// </summary>
    /// <param name="storeScope">The selected store scope; 0 means the default scope.</param>
    /// <param name="model">The submitted settings model.</param>
    /// <returns>A tuple containing whether credentials changed and the agreement number.</returns>
    private async Task<(bool AgreementChanged, int AgreementNumber)> SaveSettingsBlockAsync(
        int storeScope,
        ConfigurationModel model)
    {
        // Loads the settings as seen from the chosen scope; every field below is then replaced
        // from the model or kept, and nothing is persisted until the save calls further down.
        var settings = await settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeScope);
        // Captured before any change: when the agreement changes, AgreementNumber is set to 0
        // further down, and the caller still gets the number that was in effect before this save.
        var agreementNumber = settings.AgreementNumber;

        settings.Enabled = model.Enabled;

        // A blank submitted token counts as no change and, below, leaves the stored token in
        // place. Both sides are trimmed and compared ordinally, so a stored "abc" against a
        // submitted " abc " is no change, while "abc" against "ABC" is one.
        var appSecretChanged = !string.IsNullOrWhiteSpace(model.AppSecretToken)
            && !string.Equals(model.AppSecretToken.Trim(), settings.AppSecretToken?.Trim(), StringComparison.Ordinal);
        var agreementGrantChanged = !string.IsNullOrWhiteSpace(model.AgreementGrantToken)
            && !string.Equals(model.AgreementGrantToken.Trim(), settings.AgreementGrantToken?.Trim(), StringComparison.Ordinal);
        var useDemoAgreementChanged = model.UseDemoAgreement != settings.UseDemoAgreement;

        // Tokens are only overwritten by a non-blank value, so saving the tab with an empty token
        // field keeps the stored one.
        if (!string.IsNullOrWhiteSpace(model.AppSecretToken))
            settings.AppSecretToken = model.AppSecretToken.Trim();

        if (!string.IsNullOrWhiteSpace(model.AgreementGrantToken))
            settings.AgreementGrantToken = model.AgreementGrantToken.Trim();

        settings.UseDemoAgreement = model.UseDemoAgreement;

        // ParseEnumOrDefault receives the submitted id and the value given as its fallback; every
        // enum setting below is set the same way.
        settings.ExportTrigger = ParseEnumOrDefault(
            model.ExportTriggerId,
            ExportTrigger.OrderPaid);

        settings.ExportFromDateUtc = model.ExportFromDateUtc;

        // Stored as one comma-separated string: blank entries are dropped, the rest are trimmed,
        // and duplicates that differ only in case are removed, keeping the first spelling. A null
        // selection gives an empty string, and [" A", "a", ""] becomes "A".
        settings.ExcludedPaymentMethods = string.Join(
            ",",
            (model.SelectedExcludedPaymentMethods ?? new())
                .Where(systemName => !string.IsNullOrWhiteSpace(systemName))
                .Select(systemName => systemName.Trim())
                .Distinct(StringComparer.InvariantCultureIgnoreCase));

        settings.SkipZeroTotalOrders = model.SkipZeroTotalOrders;
        // Kept between 1 and 100, so 0 is stored as 1 and 250 as 100.
        settings.MaxUploadAttempts = Math.Clamp(model.MaxUploadAttempts, 1, 100);
        settings.BookInvoices = model.BookInvoices;

        settings.InvoiceDateSource = ParseEnumOrDefault(
            model.InvoiceDateSourceId,
            InvoiceDateSource.ExportDate);

        settings.ShippingDateSource = ParseEnumOrDefault(
            model.ShippingDateSourceId,
            ShippingDateSource.ShippedDate);

        settings.DocumentLanguage = ParseEnumOrDefault(
            model.DocumentLanguageId,
            DocumentLanguage.Danish);

        // Negative numbers are stored as 0; the other number settings set through Math.Max(0, ...)
        // follow the same floor.
        settings.LayoutNumber = Math.Max(0, model.LayoutNumber);
        settings.PaidPaymentTermsNumber = Math.Max(0, model.PaidPaymentTermsNumber);
        settings.UnpaidPaymentTermsNumber = Math.Max(0, model.UnpaidPaymentTermsNumber);
        settings.UnitNumber = Math.Max(0, model.UnitNumber);

        // Trimmed, stored as empty when null, and cut to the maximum length from EConomicDefaults
        // when longer.
        settings.NotesHeading = CommonHelper.EnsureMaximumLength(
            model.NotesHeading?.Trim() ?? string.Empty,
            EConomicDefaults.MaxHeadingLength);

        settings.NotesTextLine1 = CommonHelper.EnsureMaximumLength(
            model.NotesTextLine1?.Trim() ?? string.Empty,
            EConomicDefaults.MaxTextLineLength);

        settings.NotesTextLine2 = CommonHelper.EnsureMaximumLength(
            model.NotesTextLine2?.Trim() ?? string.Empty,
            EConomicDefaults.MaxTextLineLength);

        // Hardcode the reference behavior.
        settings.AddOrderNumberToReference = true;

        settings.CustomerMode = ParseEnumOrDefault(
            model.CustomerModeId,
            CustomerMode.SharedCustomer);

        // A blank name falls back to "Online Customer" before the length limit is applied.
        settings.SharedCustomerNumber = Math.Max(0, model.SharedCustomerNumber);
        settings.SharedCustomerName = CommonHelper.EnsureMaximumLength(
            string.IsNullOrWhiteSpace(model.SharedCustomerName)
                ? "Online Customer"
                : model.SharedCustomerName.Trim(),
            EConomicDefaults.MaxCustomerNameLength);

        settings.CustomerGroupNumber = Math.Max(0, model.CustomerGroupNumber);
        settings.UseCompanyAsCustomer = model.UseCompanyAsCustomer;

        settings.ProductMode = ParseEnumOrDefault(
            model.ProductModeId,
            ProductMode.GenericProducts);

        settings.ProductKey = ParseEnumOrDefault(
            model.ProductKeyId,
            ProductKey.Sku);

        settings.ProductGroupNumberVat = Math.Max(0, model.ProductGroupNumberVat);
        settings.ProductGroupNumberNoVat = Math.Max(0, model.ProductGroupNumberNoVat);
        // Each product number passes through NormalizeProductNumber with its own fallback text.
        settings.ProductNumberGoods = NormalizeProductNumber(model.ProductNumberGoods, "PROD");
        settings.ProductNumberGoodsNoVat = NormalizeProductNumber(model.ProductNumberGoodsNoVat, "PROD-NOVAT");
        settings.ProductNumberShipping = NormalizeProductNumber(model.ProductNumberShipping, "SHIP");
        settings.ProductNumberPaymentFee = NormalizeProductNumber(model.ProductNumberPaymentFee, "PAYMENTFEE");
        settings.ProductNumberGiftCard = NormalizeProductNumber(model.ProductNumberGiftCard, "GIFTCARD");
        settings.ProductNumberRounding = NormalizeProductNumber(model.ProductNumberRounding, "ROUNDING");

        // VAT zone numbers of 0 or below fall back to fixed numbers: 1 for domestic, 2 for EU, 3
        // for abroad and 4 for domestic exempt. A submitted 0 for the EU zone is therefore stored
        // as 2.
        settings.DomesticVatZoneNumber =
            model.DomesticVatZoneNumber > 0 ?
            model.DomesticVatZoneNumber :
            1;

        settings.EuVatZoneNumber =
            model.EuVatZoneNumber > 0 ?
            model.EuVatZoneNumber :
            2;

        settings.AbroadVatZoneNumber =
            model.AbroadVatZoneNumber > 0 ?
            model.AbroadVatZoneNumber :
            3;

        settings.DomesticExemptVatZoneNumber =
            model.DomesticExemptVatZoneNumber > 0 ?
            model.DomesticExemptVatZoneNumber :
            4;

        settings.UseCountryVatZones = model.UseCountryVatZones;

        settings.MarkOrdersPaid = model.MarkOrdersPaid;
        settings.SyncRefunds = model.SyncRefunds;
        settings.BookCreditNotes = model.BookCreditNotes;
        settings.VoidCancelledOrders = model.VoidCancelledOrders;
        settings.SendInvoiceEmail = model.SendInvoiceEmail;
        settings.AddInvoiceToOrderNotes = model.AddInvoiceToOrderNotes;

        settings.LogMode = ParseEnumOrDefault(
            model.LogModeId,
            IntegrationLogMode.All);

        settings.LogRetentionDays = Math.Max(0, model.LogRetentionDays);
        settings.showDebugInfo = model.showDebugInfo;
        settings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;

        // These four are always written to scope 0 with no per-store override, whatever storeScope
        // is, so saving in a store scope still changes the default-scope value. Passing false for
        // clearCache here and below defers cache clearing to the single call at the end.
        await settingService.SaveSettingAsync(settings, x => x.LogRetentionDays, 0, false);
        await settingService.SaveSettingAsync(settings, x => x.showDebugInfo, 0, false);
        await settingService.SaveSettingAsync(settings, x => x.SerialNumber, 0, false);
        await settingService.SaveSettingAsync(settings, x => x.AddOrderNumberToReference, 0, false);

        // In nopCommerce this saves the value for storeScope when the flag is true or the scope is
        // 0. Otherwise it deletes the store's own value, so the store falls back to the default.
        // Every call below follows this rule.
        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);

        // In a store scope a changed token forces the flag true. A newly entered token is then
        // kept for that store even when its override box is unticked, instead of being deleted by
        // the rule above.
        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.AppSecretToken,
            model.AppSecretToken_OverrideForStore || (storeScope > 0 && appSecretChanged), storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.AgreementGrantToken,
            model.AgreementGrantToken_OverrideForStore || (storeScope > 0 && agreementGrantChanged), storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.UseDemoAgreement,
            model.UseDemoAgreement_OverrideForStore || (storeScope > 0 && useDemoAgreementChanged), storeScope, false);

        // A change to either token or to the demo flag counts as a changed agreement.
        var agreementChanged = appSecretChanged || agreementGrantChanged || useDemoAgreementChanged;

        if (agreementChanged)
        {
            // The stored agreement number is reset to 0 after a credential change. The save below
            // always writes this 0: in a store scope the flag is true, and scope 0 is saved
            // whatever the flag.
            settings.AgreementNumber = 0;

            await settingService.SaveSettingOverridablePerStoreAsync(
                settings,
                x => x.AgreementNumber,
                model.AgreementGrantToken_OverrideForStore ||
                model.UseDemoAgreement_OverrideForStore ||
                storeScope > 0,
                storeScope,
                false);

            // The integration service's cache is cleared only when the agreement changed, and only
            // after the 0 has been saved.
            await _economicService.ClearCacheAsync();
        }

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ExportTrigger, model.ExportTriggerId_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ExportFromDateUtc, model.ExportFromDateUtc_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ExcludedPaymentMethods, model.ExcludedPaymentMethods_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.SkipZeroTotalOrders, model.SkipZeroTotalOrders_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.MaxUploadAttempts, model.MaxUploadAttempts_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.BookInvoices, model.BookInvoices_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.InvoiceDateSource, model.InvoiceDateSourceId_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ShippingDateSource, model.ShippingDateSourceId_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.DocumentLanguage, model.DocumentLanguageId_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.LayoutNumber, model.LayoutNumber_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.PaidPaymentTermsNumber, model.PaidPaymentTermsNumber_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.UnpaidPaymentTermsNumber, model.UnpaidPaymentTermsNumber_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.UnitNumber, model.UnitNumber_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.NotesHeading, model.NotesHeading_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.NotesTextLine1, model.NotesTextLine1_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.NotesTextLine2, model.NotesTextLine2_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.CustomerMode, model.CustomerModeId_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.SharedCustomerNumber, model.SharedCustomerNumber_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.SharedCustomerName, model.SharedCustomerName_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.CustomerGroupNumber, model.CustomerGroupNumber_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.UseCompanyAsCustomer, model.UseCompanyAsCustomer_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ProductMode, model.ProductModeId_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ProductKey, model.ProductKeyId_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ProductGroupNumberVat, model.ProductGroupNumberVat_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ProductGroupNumberNoVat, model.ProductGroupNumberNoVat_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ProductNumberGoods, model.ProductNumberGoods_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ProductNumberGoodsNoVat, model.ProductNumberGoodsNoVat_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ProductNumberShipping, model.ProductNumberShipping_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ProductNumberPaymentFee, model.ProductNumberPaymentFee_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ProductNumberGiftCard, model.ProductNumberGiftCard_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.ProductNumberRounding, model.ProductNumberRounding_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.DomesticVatZoneNumber, model.DomesticVatZoneNumber_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.DomesticExemptVatZoneNumber, model.DomesticExemptVatZoneNumber_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.EuVatZoneNumber, model.EuVatZoneNumber_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.AbroadVatZoneNumber, model.AbroadVatZoneNumber_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.UseCountryVatZones, model.UseCountryVatZones_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.MarkOrdersPaid, model.MarkOrdersPaid_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.SyncRefunds, model.SyncRefunds_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.BookCreditNotes, model.BookCreditNotes_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.VoidCancelledOrders, model.VoidCancelledOrders_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.SendInvoiceEmail, model.SendInvoiceEmail_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.AddInvoiceToOrderNotes, model.AddInvoiceToOrderNotes_OverrideForStore, storeScope, false);

        await settingService.SaveSettingOverridablePerStoreAsync(
            settings, x => x.LogMode, model.LogModeId_OverrideForStore, storeScope, false);

        // One cache clear after all writes, because each save above passed false. The all-settings
        // dictionary entry is removed as well, so it is rebuilt from the saved values.
        await settingService.ClearCacheAsync();
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        // AgreementNumber is the value loaded at the start, not the 0 written when
        // agreementChanged is true.
        return (agreementChanged, agreementNumber);
    }
}
