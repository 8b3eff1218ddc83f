/*
 * Plain data classes that mirror e-conomic REST API JSON shapes: a generic page wrapper with
 * paging data, an error body, small reference types that carry only the key of a related record,
 * and fuller records for the agreement, VAT zones, layouts, payment terms, units, product and
 * customer groups, currencies, customers, products and invoices. None of the classes has
 * behaviour. The fuller records embed the reference types to point at related records, and
 * EConomicBookedInvoice extends EConomicDraftInvoice. Optional scalars are nullable, so a field
 * left out reads as null instead of zero or false.
 */
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Api
{
    /// <summary>
    /// One page of a list result. Collection holds this page's items of type T, Pagination says
    /// where the page sits in the full result, and Self holds the page's own address as text.
    /// </summary>
    public class EConomicCollection<T>
    {
        public List<T> Collection { get; set; }

        public EConomicPagination Pagination { get; set; }

        public string Self { get; set; }
    }

    /// <summary>
    /// Paging metadata. Every count is a nullable int, so a missing value stays null rather than
    /// becoming 0. The first, next and last page links are kept as plain strings.
    /// </summary>
    public class EConomicPagination
    {
        public int? SkipPages { get; set; }

        public int? PageSize { get; set; }

        public int? MaxPageSizeAllowed { get; set; }

        public int? Results { get; set; }

        public int? ResultsWithoutFilter { get; set; }

        public string FirstPage { get; set; }

        public string NextPage { get; set; }

        public string LastPage { get; set; }
    }

    /// <summary>
    /// Error body. Errors is a JToken, so its content is held unparsed whatever JSON form it takes
    /// (object, array or single value), and readers must check its token type before walking it.
    /// HttpStatusCode is nullable, so a body without a code leaves it null.
    /// </summary>
    public class EConomicApiError
    {
        public string Message { get; set; }

        public string DeveloperHint { get; set; }

        public string LogId { get; set; }

        public int? HttpStatusCode { get; set; }

        public string ErrorCode { get; set; }

        public JToken Errors { get; set; }
    }

    /// <summary>
    /// This and the following reference types carry just the key of another record, plus Name here
    /// and on the account reference. Their keys are non-nullable ints, so a key absent from the
    /// data leaves 0, not null.
    /// </summary>
    public class EConomicVatZoneReference
    {
        public int VatZoneNumber { get; set; }

        public string Name { get; set; }
    }

    public class EConomicLayoutReference
    {
        public int LayoutNumber { get; set; }
    }

    public class EConomicPaymentTermsReference
    {
        public int PaymentTermsNumber { get; set; }

        public string PaymentTermsType { get; set; }
    }

    public class EConomicCustomerReference
    {
        public int CustomerNumber { get; set; }
    }

    public class EConomicCustomerGroupReference
    {
        public int CustomerGroupNumber { get; set; }
    }

    public class EConomicProductGroupReference
    {
        public int ProductGroupNumber { get; set; }
    }

    public class EConomicUnitReference
    {
        public int UnitNumber { get; set; }
    }

    /// <summary>
    /// Unlike the other references, the product key is a string, which matches
    /// EConomicProduct.ProductNumber.
    /// </summary>
    public class EConomicProductReference
    {
        public string ProductNumber { get; set; }
    }

    public class EConomicAccountReference
    {
        public int AccountNumber { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Agreement-level record: its number and type, the user, the company, settings, the
    /// application and the module list, each nested as one of the classes that follow. SignupDate
    /// is kept as raw text rather than a parsed date.
    /// </summary>
    public class EConomicSelf
    {
        public int AgreementNumber { get; set; }

        public EConomicAgreementType AgreementType { get; set; }

        public string UserName { get; set; }

        public string SignupDate { get; set; }

        public EConomicSelfUser User { get; set; }

        public EConomicSelfCompany Company { get; set; }

        public EConomicSelfSettings Settings { get; set; }

        public EConomicSelfApplication Application { get; set; }

        public List<EConomicSelfModule> Modules { get; set; }

        public bool? CanSendElectronicInvoice { get; set; }
    }

    public class EConomicAgreementType
    {
        public int? AgreementTypeNumber { get; set; }

        public string Name { get; set; }

        public string SubscriptionPlanLevel { get; set; }
    }

    public class EConomicSelfUser
    {
        public string LoginId { get; set; }

        public string Email { get; set; }

        public string Name { get; set; }

        public EConomicSelfLanguage Language { get; set; }
    }

    public class EConomicSelfLanguage
    {
        public string Culture { get; set; }

        public string Name { get; set; }
    }

    public class EConomicSelfCompany
    {
        public string Name { get; set; }

        public string AddressLine1 { get; set; }

        public string Zip { get; set; }

        public string City { get; set; }

        public string Country { get; set; }

        public string Email { get; set; }

        public string PhoneNumber { get; set; }

        public string CompanyIdentificationNumber { get; set; }
    }

    public class EConomicSelfSettings
    {
        public string BaseCurrency { get; set; }

        public string DefaultPaymentTerm { get; set; }
    }

    public class EConomicSelfApplication
    {
        public int? AppNumber { get; set; }

        public string Name { get; set; }

        public string AppPublicToken { get; set; }

        public string Created { get; set; }
    }

    public class EConomicSelfModule
    {
        public int? ModuleNumber { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// The two enabled flags are nullable booleans, so a value that is not present (null) stays
    /// distinct from false.
    /// </summary>
    public class EConomicVatZone
    {
        public int VatZoneNumber { get; set; }

        public string Name { get; set; }

        public bool? EnabledForCustomer { get; set; }

        public bool? EnabledForSupplier { get; set; }
    }

    public class EConomicLayout
    {
        public int LayoutNumber { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// Full payment terms record. PaymentTermsNumber and PaymentTermsType are the same two values
    /// that EConomicPaymentTermsReference carries. ContraAccountForPrepaidAmount reuses the account
    /// reference type.
    /// </summary>
    public class EConomicPaymentTerms
    {
        public int PaymentTermsNumber { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string PaymentTermsType { get; set; }

        public int? DaysOfCredit { get; set; }

        public EConomicAccountReference ContraAccountForPrepaidAmount { get; set; }
    }

    public class EConomicUnit
    {
        public int UnitNumber { get; set; }

        public string Name { get; set; }
    }

    public class EConomicProductGroup
    {
        public int ProductGroupNumber { get; set; }

        public string Name { get; set; }

        public bool? InventoryEnabled { get; set; }

        public string SalesAccounts { get; set; }
    }

    /// <summary>
    /// Pairs a VAT zone reference with the sales account used in that zone, including the account's
    /// VAT code.
    /// </summary>
    public class EConomicSalesAccount
    {
        public EConomicVatZoneReference VatZone { get; set; }

        public EConomicSalesAccountDetails SalesAccount { get; set; }
    }

    public class EConomicSalesAccountDetails
    {
        public int AccountNumber { get; set; }

        public string Name { get; set; }

        public EConomicVatAccount VatAccount { get; set; }
    }

    public class EConomicVatAccount
    {
        public string VatCode { get; set; }
    }

    public class EConomicCustomerGroup
    {
        public int CustomerGroupNumber { get; set; }

        public string Name { get; set; }

        public EConomicAccountReference Account { get; set; }
    }

    public class EConomicCurrency
    {
        public string Code { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// CustomerNumber is nullable here, unlike on EConomicCustomerReference, so a customer instance
    /// can exist with no number set. Currency is a plain code string rather than an
    /// EConomicCurrency object.
    /// </summary>
    public class EConomicCustomer
    {
        public int? CustomerNumber { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Address { get; set; }

        public string Zip { get; set; }

        public string City { get; set; }

        public string Country { get; set; }

        public string Currency { get; set; }

        public EConomicVatZoneReference VatZone { get; set; }

        public EConomicCustomerGroupReference CustomerGroup { get; set; }

        public EConomicPaymentTermsReference PaymentTerms { get; set; }

        public EConomicLayoutReference Layout { get; set; }

        public string CorporateIdentificationNumber { get; set; }

        public string VatNumber { get; set; }

        public string Ean { get; set; }

        public string TelephoneAndFaxNumber { get; set; }

        public string MobilePhone { get; set; }

        public string Website { get; set; }

        public bool? Barred { get; set; }

        public decimal? Balance { get; set; }

        public decimal? DueAmount { get; set; }

        /// <summary>
        /// LastUpdated is kept as text and not parsed, so any ordering by it is textual.
        /// </summary>
        public string LastUpdated { get; set; }
    }

    public class EConomicProduct
    {
        public string ProductNumber { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public decimal? SalesPrice { get; set; }

        public decimal? CostPrice { get; set; }

        public decimal? RecommendedPrice { get; set; }

        public string BarCode { get; set; }

        public bool? Barred { get; set; }

        public EConomicProductGroupReference ProductGroup { get; set; }

        public EConomicUnitReference Unit { get; set; }

        public string LastUpdated { get; set; }
    }

    /// <summary>
    /// Invoice record before booking. Date and DueDate are strings. The amounts are nullable
    /// decimals, so an amount that was not supplied stays null rather than 0. Customer, Layout and
    /// PaymentTerms hold only keys through the reference types.
    /// </summary>
    public class EConomicDraftInvoice
    {
        public int? DraftInvoiceNumber { get; set; }

        public string Date { get; set; }

        public string DueDate { get; set; }

        public string Currency { get; set; }

        public decimal? ExchangeRate { get; set; }

        public decimal? NetAmount { get; set; }

        public decimal? VatAmount { get; set; }

        public decimal? GrossAmount { get; set; }

        public decimal? GrossAmountInBaseCurrency { get; set; }

        public decimal? RoundingAmount { get; set; }

        public EConomicCustomerReference Customer { get; set; }

        public EConomicRecipient Recipient { get; set; }

        public EConomicDelivery Delivery { get; set; }

        public EConomicNotes Notes { get; set; }

        public EConomicReferences References { get; set; }

        public EConomicLayoutReference Layout { get; set; }

        public EConomicPaymentTermsReference PaymentTerms { get; set; }

        public List<EConomicInvoiceLine> Lines { get; set; }

        public EConomicPdfLink Pdf { get; set; }

        public string LastUpdated { get; set; }
    }

    /// <summary>
    /// Inherits every draft field, including DraftInvoiceNumber, and adds booked-only values: the
    /// booked number, the order number, the remainders, the base-currency net amount and Sent as
    /// text. Code that accepts an EConomicDraftInvoice therefore also accepts a booked invoice.
    /// </summary>
    public class EConomicBookedInvoice : EConomicDraftInvoice
    {
        public int? BookedInvoiceNumber { get; set; }

        public int? OrderNumber { get; set; }

        public decimal? Remainder { get; set; }

        public decimal? RemainderInBaseCurrency { get; set; }

        public decimal? NetAmountInBaseCurrency { get; set; }

        public string Sent { get; set; }
    }
}
