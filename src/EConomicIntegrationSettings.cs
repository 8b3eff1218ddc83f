/*
 * Holds the plugin's configuration as a nopCommerce settings class, so each public property is
 * stored and loaded as its own setting value through the platform's setting service. The
 * properties are grouped by concern: connection credentials and agreement identity, which orders
 * are exported and when, how invoice dates are chosen, document layout and payment terms numbers,
 * customer and product mapping, VAT zones, follow-up actions for paid, refunded and cancelled
 * orders, and logging. Several groups keep an enum choice next to the numbers and strings it
 * relates to, such as CustomerMode beside the shared customer fields.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.EConomicIntegration;

public class EConomicIntegrationSettings : ISettings
{
    #region Connection

    public bool Enabled { get; set; }
    public string AppSecretToken { get; set; }
    public string AgreementGrantToken { get; set; }
    public bool UseDemoAgreement { get; set; }
    public int AgreementNumber { get; set; }
    public string CompanyName { get; set; }
    public string BaseCurrency { get; set; }
    public string ApplicationName { get; set; }
    /// <summary>
    /// Nullable, so a missing timestamp stays distinct from any real date, whereas a plain DateTime
    /// would read as DateTime.MinValue when unset.
    /// </summary>
    public DateTime? ConnectionCreatedOnUtc { get; set; }

    #endregion

    #region Export Behaviour

    public ExportTrigger ExportTrigger { get; set; }
    /// <summary>
    /// Not nullable, so an unset value reads as DateTime.MinValue rather than null.
    /// </summary>
    public DateTime ExportFromDateUtc { get; set; }
    /// <summary>
    /// Kept as one string because each settings property holds a single value, so any list of
    /// payment methods has to be encoded inside this text.
    /// </summary>
    public string ExcludedPaymentMethods { get; set; }
    public bool SkipZeroTotalOrders { get; set; }
    public int MaxUploadAttempts { get; set; }

    #endregion

    #region Invoice Dates

    public bool BookInvoices { get; set; }
    public InvoiceDateSource InvoiceDateSource { get; set; }
    public ShippingDateSource ShippingDateSource { get; set; }

    #endregion

    #region Document Settings (business) — Layout / Payment Terms / Unit

    public DocumentLanguage DocumentLanguage { get; set; }
    public int LayoutNumber { get; set; }
    public int PaidPaymentTermsNumber { get; set; }
    public int UnpaidPaymentTermsNumber { get; set; }
    public int UnitNumber { get; set; }
    public string NotesHeading { get; set; }
    public string NotesTextLine1 { get; set; }
    public string NotesTextLine2 { get; set; }
    public bool AddOrderNumberToReference { get; set; }

    #endregion

    #region Customer Mapping

    /// <summary>
    /// Only the numbers and name of one shared customer are stored here, and the enum holds the
    /// mode choice separately.
    /// </summary>
    public CustomerMode CustomerMode { get; set; }
    public int SharedCustomerNumber { get; set; }
    public string SharedCustomerName { get; set; }
    public int CustomerGroupNumber { get; set; }
    public bool UseCompanyAsCustomer { get; set; }

    #endregion

    #region Product Mapping

    public ProductMode ProductMode { get; set; }
    public ProductKey ProductKey { get; set; }
    public int ProductGroupNumberVat { get; set; }
    public int ProductGroupNumberNoVat { get; set; }
    public string ProductNumberGoods { get; set; }
    public string ProductNumberGoodsNoVat { get; set; }
    public string ProductNumberShipping { get; set; }
    public string ProductNumberPaymentFee { get; set; }
    public string ProductNumberGiftCard { get; set; }
    public string ProductNumberRounding { get; set; }

    #endregion

    #region VAT Zones

    /// <summary>
    /// Zone numbers are plain ints, so a zone that was never set reads as 0 rather than null.
    /// </summary>
    public int DomesticVatZoneNumber { get; set; }
    public int EuVatZoneNumber { get; set; }
    public int AbroadVatZoneNumber { get; set; }
    public int DomesticExemptVatZoneNumber { get; set; }
    public bool UseCountryVatZones { get; set; }

    #endregion

    #region Order Status

    public bool MarkOrdersPaid { get; set; }

    #endregion

    #region Refunds

    public bool SyncRefunds { get; set; }
    public bool BookCreditNotes { get; set; }

    #endregion

    #region Cancellations

    public bool VoidCancelledOrders { get; set; }

    #endregion

    #region Invoice Email

    public bool SendInvoiceEmail { get; set; }

    #endregion

    #region Invoice Notes (nopCommerce order notes)

    public bool AddInvoiceToOrderNotes { get; set; }

    #endregion

    #region Debug

    public IntegrationLogMode LogMode { get; set; }
    public int LogRetentionDays { get; set; }

    #endregion

    #region Advanced

    public bool showDebugInfo { get; set; }   // default: false
    public string SerialNumber { get; set; }
    public int Version { get; set; }
    #endregion
}
