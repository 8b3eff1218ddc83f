/*
 * Choices and states stored by the integration: how orders map to customers, products and tax
 * regimes, which dates and events drive an export, and the lifecycles of order, document and
 * refund syncs and of log entries. Every member has an explicit integer, so values stored as
 * numbers keep their meaning if members are reordered. Where a zero member exists, an unset field
 * of that type holds it.
 */
namespace MelveVo.Plugin.Misc.EConomicIntegration.Domain
{
    /// <summary>How a sales order is assigned to an e-conomic customer.</summary>
    public enum CustomerMode
    {
        /// <summary>One customer used for every order.</summary>
        SharedCustomer = 0,

        /// <summary>One customer per shopper.</summary>
        PerCustomer = 10
    }

    /// <summary>Which customer type an e-conomic customer group accepts.</summary>
    public enum CustomerType
    {
        /// <summary>Applies to any order.</summary>
        Any = 0,

        /// <summary>Business-only group.</summary>
        Business = 10,

        /// <summary>Consumer-only group.</summary>
        Consumer = 20
    }

    /// <summary>Document language for drafted invoices and credit notes.</summary>
    public enum DocumentLanguage
    {
        /// <summary>Danish.</summary>
        Danish = 0,

        /// <summary>English.</summary>
        English = 10,

        /// <summary>Follow the customer's language in e-conomic.</summary>
        CustomerLanguage = 20
    }

    /// <summary>Document upload state of an order.</summary>
    public enum EConomicDocumentStatus
    {
        /// <summary>
        /// Pending, Failed, Abandoned and Skipped carry the same numbers here as in
        /// EConomicRefundStatus and EConomicSyncStatus. Only the name at 20 differs between them:
        /// Sent, Created and Uploaded.
        /// </summary>
        None = 0,
        Pending = 10,
        Sent = 20,
        Failed = 30,
        Abandoned = 40,

        /// <summary>The order did not qualify by the configured documents criteria.</summary>
        Skipped = 70
    }

    /// <summary>Severity of an integration log entry.</summary>
    public enum EConomicLogLevel
    {
        /// <summary>
        /// Severity rises with the number, so a numeric comparison orders entries from Success to
        /// Error. There is no zero member, so default(EConomicLogLevel) names no level.
        /// </summary>
        Success = 10,
        Warning = 20,
        Error = 30
    }

    /// <summary>Category of an integration log entry.</summary>
    public enum EConomicLogType
    {
        Connection = 10,
        OrderUpload = 20,
        Booking = 30,
        Customer = 40,
        Product = 50,
        CreditNote = 60,
        PaymentStatus = 70,
        Tax = 80,
        Document = 90
    }

    /// <summary>Derived invoice payment state.</summary>
    public enum EConomicPaymentStatus
    {
        /// <summary>
        /// These numbers do not line up with EConomicSyncStatus. Casting Voided (30) to that type
        /// yields Failed, while the sync Voided is 50, so map between the two by member, not by
        /// cast.
        /// </summary>
        None = 0,
        Open = 10,
        Paid = 20,
        Voided = 30
    }

    /// <summary>Credit-note sync lifecycle.</summary>
    public enum EConomicRefundStatus
    {
        Pending = 10,
        Created = 20,
        Failed = 30,
        Abandoned = 40,

        /// <summary>The refund did not qualify by the configured documents criteria.</summary>
        Skipped = 70
    }

    /// <summary>What a stored credit note is.</summary>
    public enum EConomicRefundType
    {
        Partial = 10,
        Full = 20,
        Void = 30
    }

    /// <summary>Document sync lifecycle.</summary>
    public enum EConomicSyncStatus
    {
        Pending = 10,
        Uploaded = 20,
        Failed = 30,
        Abandoned = 40,
        Voided = 50,

        /// <summary>The order did not qualify by the configured documents criteria.</summary>
        Skipped = 70
    }

    /// <summary>What triggers the export of an order.</summary>
    public enum ExportTrigger
    {
        /// <summary>
        /// Manual is the zero value, so an unset trigger reads as Manual. The other four share
        /// their names with the order handlers on IEConomicService.
        /// </summary>
        Manual = 0,

        OrderPaid = 10,
        OrderPlaced = 20,
        OrderShipped = 30,
        OrderCompleted = 40
    }

    /// <summary>
    /// Modes run from the widest log to the narrowest, and their names pair with the Success,
    /// Warning and Error levels of EConomicLogLevel.
    /// </summary>
    public enum IntegrationLogMode
    {
        All = 0,
        WarningsAndErrors = 10,
        ErrorsOnly = 20
    }

    /// <summary>Which date stamps the e-conomic invoice.</summary>
    public enum InvoiceDateSource
    {
        OrderCreated = 0,
        OrderPaid = 10,
        ExportDate = 20
    }

    /// <summary>Which product field matches an e-conomic product.</summary>
    public enum ProductKey
    {
        Sku = 0,
        Id = 10,
        Gtin = 20,
        ManufacturerPartNumber = 30
    }

    /// <summary>Product matching strategy.</summary>
    public enum ProductMode
    {
        GenericProducts = 0,
        MatchExisting = 10,
        MatchAndCreate = 20
    }

    /// <summary>Which date stamps the delivery date.</summary>
    public enum ShippingDateSource
    {
        /// <summary>
        /// InvoiceDate is the zero value, so an unset source reads as InvoiceDate.
        /// </summary>
        InvoiceDate = 0,
        ShippedDate = 10,
        OrderDate = 20
    }

    /// <summary>Why an upload ran.</summary>
    public enum UploadSource
    {
        None = 0,
        Scheduled = 10,
        Manual = 20,
        Bulk = 30,
        Event = 40
    }

    /// <summary>The regime a sales order falls under.</summary>
    public enum VatZoneKind
    {
        Domestic = 0,
        DomesticExempt = 10,
        Eu = 20,
        Abroad = 30,
        Country = 40
    }
}
