/*
 * Carries the add-on's settings between the admin settings page and whatever code loads and saves
 * them, along with read-only connection status, licence details and the option lists for each
 * dropdown. Each editable setting sits next to a matching _OverrideForStore flag, which
 * nopCommerce's multi-store editor uses to hold whether the value applies to the store selected in
 * ActiveStoreScopeConfiguration. Integer settings that need a dropdown are paired with an IList of
 * SelectListItem, and one list can feed several settings. The constructor only creates empty
 * collections, so something else must fill the lists and status fields before the view is drawn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;
namespace MelveVo.Plugin.Misc.EConomicIntegration.Models;

/// <summary>
/// Configuration model for the e-conomic integration plugin.
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="ConfigurationModel"/> class.
    /// </summary>
    public ConfigurationModel()
    {
        // Every collection starts as an empty list so that code adding options, and views that
        // loop over them, never hit a null reference. Filling them is left to the code that
        // prepares the model.
        SetupWarnings = [];
        AvailableExportTriggers = [];
        AvailablePaymentMethods = [];
        SelectedExcludedPaymentMethods = [];
        AvailableInvoiceDateSources = [];
        AvailableShippingDateSources = [];
        AvailableDocumentLanguages = [];
        AvailableLayouts = [];
        AvailablePaymentTerms = [];
        AvailableUnits = [];
        AvailableCustomerModes = [];
        AvailableCustomerGroups = [];
        AvailableProductModes = [];
        AvailableProductKeys = [];
        AvailableProductGroups = [];
        AvailableVatZones = [];
        AvailableLogModes = [];
    }

    #endregion

    #region Properties

    /// <summary>
    /// The store scope that the form is editing. In nopCommerce, 0 means the settings shared by all
    /// stores, and the _OverrideForStore flags only take effect when a specific store is chosen.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    #region General

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.Enabled")]
    public bool Enabled { get; set; }
    /// <summary>
    /// Bound to the override checkbox shown beside Enabled. Every later property with this suffix
    /// works the same way for the setting just above it.
    /// </summary>
    public bool Enabled_OverrideForStore { get; set; }

    /// <summary>
    /// DataType.Password makes MVC render a password input, which is drawn without its current
    /// value. NoTrim stops nopCommerce from trimming whitespace on binding, so the token is kept
    /// character for character.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.AppSecretToken")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string AppSecretToken { get; set; }
    public bool AppSecretToken_OverrideForStore { get; set; }
    /// <summary>
    /// A separate flag from the token text. An empty AppSecretToken after a post does not show on
    /// its own whether a token is already stored.
    /// </summary>
    public bool HasAppSecretToken { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.AgreementGrantToken")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string AgreementGrantToken { get; set; }
    public bool AgreementGrantToken_OverrideForStore { get; set; }
    /// <summary>
    /// Holds the same kind of flag for the agreement grant token, for the same reason as
    /// HasAppSecretToken.
    /// </summary>
    public bool HasAgreementGrantToken { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.UseDemoAgreement")]
    public bool UseDemoAgreement { get; set; }
    public bool UseDemoAgreement_OverrideForStore { get; set; }

    /// <summary>
    /// The connection status fields from here to ListsError have no display-name attribute and no
    /// override flag. They are filled for display, not edited as settings.
    /// </summary>
    public bool IsConnected { get; set; }
    public int AgreementNumber { get; set; }
    public string CompanyName { get; set; }
    public string BaseCurrency { get; set; }
    public string ApplicationName { get; set; }
    /// <summary>
    /// This is nullable, so it stays null when no connection time has been set. DateTime here is
    /// not marked as UTC, unlike ExportFromDateUtc.
    /// </summary>
    public DateTime? ConnectionCreatedOn { get; set; }
    public IList<string> SetupWarnings { get; set; }
    /// <summary>
    /// This is a single message string, kept apart from the SetupWarnings list.
    /// </summary>
    public string ListsError { get; set; }

    #endregion

    #region Export

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ExportTrigger")]
    public int ExportTriggerId { get; set; }
    public bool ExportTriggerId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableExportTriggers { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ExportFromDateUtc")]
    [UIHint("DateTime")]
    public DateTime ExportFromDateUtc { get; set; }
    public bool ExportFromDateUtc_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ExcludedPaymentMethods")]
    public List<string> SelectedExcludedPaymentMethods { get; set; }
    public bool ExcludedPaymentMethods_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailablePaymentMethods { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.SkipZeroTotalOrders")]
    public bool SkipZeroTotalOrders { get; set; }
    public bool SkipZeroTotalOrders_OverrideForStore { get; set; }

    /// <summary>
    /// No range attribute limits this value, so any int, including 0 or a negative number, binds
    /// without a validation error.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.MaxUploadAttempts")]
    public int MaxUploadAttempts { get; set; }
    public bool MaxUploadAttempts_OverrideForStore { get; set; }

    #endregion

    #region Invoicing

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.BookInvoices")]
    public bool BookInvoices { get; set; }
    public bool BookInvoices_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.InvoiceDateSource")]
    public int InvoiceDateSourceId { get; set; }
    public bool InvoiceDateSourceId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableInvoiceDateSources { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ShippingDateSource")]
    public int ShippingDateSourceId { get; set; }
    public bool ShippingDateSourceId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableShippingDateSources { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.DocumentLanguage")]
    public int DocumentLanguageId { get; set; }
    public bool DocumentLanguageId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableDocumentLanguages { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.LayoutNumber")]
    public int LayoutNumber { get; set; }
    public bool LayoutNumber_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableLayouts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.PaidPaymentTermsNumber")]
    public int PaidPaymentTermsNumber { get; set; }
    public bool PaidPaymentTermsNumber_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailablePaymentTerms { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.UnpaidPaymentTermsNumber")]
    public int UnpaidPaymentTermsNumber { get; set; }
    public bool UnpaidPaymentTermsNumber_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.UnitNumber")]
    public int UnitNumber { get; set; }
    public bool UnitNumber_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableUnits { get; set; }

    /// <summary>
    /// Unlike the tokens, the notes strings have no NoTrim, so leading and trailing spaces are
    /// removed when the form is bound.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.NotesHeading")]
    public string NotesHeading { get; set; }
    public bool NotesHeading_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.NotesTextLine1")]
    public string NotesTextLine1 { get; set; }
    public bool NotesTextLine1_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.NotesTextLine2")]
    public string NotesTextLine2 { get; set; }
    public bool NotesTextLine2_OverrideForStore { get; set; }

    #endregion

    #region References

    /// <summary>
    /// CustomerModeId chooses between customer modes from AvailableCustomerModes. The shared
    /// customer fields that follow are plain inputs, with no list of their own.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.CustomerMode")]
    public int CustomerModeId { get; set; }
    public bool CustomerModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableCustomerModes { get; set; }

    /// <summary>
    /// This is typed as a number rather than picked from a list. It is an int, so a blank input
    /// binds to 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.SharedCustomerNumber")]
    public int SharedCustomerNumber { get; set; }
    public bool SharedCustomerNumber_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.SharedCustomerName")]
    public string SharedCustomerName { get; set; }
    public bool SharedCustomerName_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.CustomerGroupNumber")]
    public int CustomerGroupNumber { get; set; }
    public bool CustomerGroupNumber_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableCustomerGroups { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.UseCompanyAsCustomer")]
    public bool UseCompanyAsCustomer { get; set; }
    public bool UseCompanyAsCustomer_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ProductMode")]
    public int ProductModeId { get; set; }
    public bool ProductModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableProductModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ProductKey")]
    public int ProductKeyId { get; set; }
    public bool ProductKeyId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableProductKeys { get; set; }

    /// <summary>
    /// AvailableProductGroups feeds both this setting and ProductGroupNumberNoVat, so both
    /// dropdowns offer the same groups.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ProductGroupNumberVat")]
    public int ProductGroupNumberVat { get; set; }
    public bool ProductGroupNumberVat_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableProductGroups { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ProductGroupNumberNoVat")]
    public int ProductGroupNumberNoVat { get; set; }
    public bool ProductGroupNumberNoVat_OverrideForStore { get; set; }

    /// <summary>
    /// The product numbers from here to ProductNumberRounding are free-text strings with no list,
    /// so any text the admin enters is accepted as it is.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ProductNumberGoods")]
    public string ProductNumberGoods { get; set; }
    public bool ProductNumberGoods_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ProductNumberGoodsNoVat")]
    public string ProductNumberGoodsNoVat { get; set; }
    public bool ProductNumberGoodsNoVat_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ProductNumberShipping")]
    public string ProductNumberShipping { get; set; }
    public bool ProductNumberShipping_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ProductNumberPaymentFee")]
    public string ProductNumberPaymentFee { get; set; }
    public bool ProductNumberPaymentFee_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ProductNumberGiftCard")]
    public string ProductNumberGiftCard { get; set; }
    public bool ProductNumberGiftCard_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.ProductNumberRounding")]
    public string ProductNumberRounding { get; set; }
    public bool ProductNumberRounding_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.DomesticVatZoneNumber")]
    public int DomesticVatZoneNumber { get; set; }
    public bool DomesticVatZoneNumber_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableVatZones { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.DomesticExemptVatZoneNumber")]
    public int DomesticExemptVatZoneNumber { get; set; }
    public bool DomesticExemptVatZoneNumber_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.EuVatZoneNumber")]
    public int EuVatZoneNumber { get; set; }
    public bool EuVatZoneNumber_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.AbroadVatZoneNumber")]
    public int AbroadVatZoneNumber { get; set; }
    public bool AbroadVatZoneNumber_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.UseCountryVatZones")]
    public bool UseCountryVatZones { get; set; }
    public bool UseCountryVatZones_OverrideForStore { get; set; }

    #endregion

    #region Advanced

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.MarkOrdersPaid")]
    public bool MarkOrdersPaid { get; set; }
    public bool MarkOrdersPaid_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.SyncRefunds")]
    public bool SyncRefunds { get; set; }
    public bool SyncRefunds_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.BookCreditNotes")]
    public bool BookCreditNotes { get; set; }
    public bool BookCreditNotes_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.VoidCancelledOrders")]
    public bool VoidCancelledOrders { get; set; }
    public bool VoidCancelledOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.SendInvoiceEmail")]
    public bool SendInvoiceEmail { get; set; }
    public bool SendInvoiceEmail_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.AddInvoiceToOrderNotes")]
    public bool AddInvoiceToOrderNotes { get; set; }
    public bool AddInvoiceToOrderNotes_OverrideForStore { get; set; }

    /// <summary>
    /// This has no display name and no override flag, so it is not bound to a per-store setting on
    /// this form.
    /// </summary>
    public int MessageTemplateId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.LogMode")]
    public int LogModeId { get; set; }
    public bool LogModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableLogModes { get; set; }

    /// <summary>
    /// This has no _OverrideForStore companion, so it cannot be set per store here. The same holds
    /// for showDebugInfo and the About fields below.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// The property and its resource key begin with a lowercase letter. The key must match the
    /// resource exactly for the label to resolve.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    #endregion

    #region About

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.StoreUrl")]
    public string StoreUrl { get; set; }

    /// <summary>
    /// LicenseStatus and TrialPeriodEnd are display-only and have no resource display name.
    /// TrialPeriodEnd is a string, so it is shown exactly as it was formatted when assigned.
    /// </summary>
    public LicenseStatus LicenseStatus { get; set; }
    public string TrialPeriodEnd { get; set; }

    #endregion

    #endregion
}
