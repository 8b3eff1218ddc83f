using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.EConomicIntegration
{
    /// <summary>
    /// The e-conomic integration constants.
    /// </summary>
    public static class EConomicDefaults
    {
        /// <summary>
        /// The type of the scheduled export task.
        /// </summary>
        public const string TaskType = "MelveVo.Plugin.Misc.EConomicIntegration.EConomicTask";

        /// <summary>
        /// The name of the scheduled export task.
        /// </summary>
        public const string TaskName = "e-conomic (export orders)";

        /// <summary>
        /// The base URL of the live e-conomic REST API.
        /// </summary>
        public const string ApiBaseUrl = "https://restapi.e-conomic.com/";

        /// <summary>
        /// The base URL every request is sent to. It is the live REST API unless the host's
        /// configuration points it elsewhere; paths are appended to it directly.
        /// </summary>
        public static string RestBase { get; set; } = ApiBaseUrl;

        /// <summary>
        /// The path of the agreement the tokens grant access to.
        /// </summary>
        public const string PathSelf = "self";

        /// <summary>
        /// The path of the VAT zones.
        /// </summary>
        public const string PathVatZones = "vat-zones";

        /// <summary>
        /// The path of the invoice layouts.
        /// </summary>
        public const string PathLayouts = "layouts";

        /// <summary>
        /// The path of the payment terms.
        /// </summary>
        public const string PathPaymentTerms = "payment-terms";

        /// <summary>
        /// The path of the units.
        /// </summary>
        public const string PathUnits = "units";

        /// <summary>
        /// The path of the product groups.
        /// </summary>
        public const string PathProductGroups = "product-groups";

        /// <summary>
        /// The path of the customer groups.
        /// </summary>
        public const string PathCustomerGroups = "customer-groups";

        /// <summary>
        /// The path of the currencies.
        /// </summary>
        public const string PathCurrencies = "currencies";

        /// <summary>
        /// The path of the customers.
        /// </summary>
        public const string PathCustomers = "customers";

        /// <summary>
        /// The path of the products.
        /// </summary>
        public const string PathProducts = "products";

        /// <summary>
        /// The path of the draft invoices.
        /// </summary>
        public const string PathDrafts = "invoices/drafts";

        /// <summary>
        /// The path of the booked invoices.
        /// </summary>
        public const string PathBooked = "invoices/booked";

        /// <summary>
        /// The path a draft is posted to for booking.
        /// </summary>
        public const string PathBook = PathBooked;

        /// <summary>
        /// The segment appended to an invoice to get its PDF.
        /// </summary>
        public const string PdfSegment = "/pdf";

        /// <summary>
        /// The base URL of the e-conomic web application.
        /// </summary>
        public const string AppBaseUrl = "https://secure.e-conomic.com";

        /// <summary>
        /// The URL of the e-conomic developer documentation.
        /// </summary>
        public const string DeveloperUrl = "https://www.e-conomic.com/developer";

        /// <summary>
        /// The user agent sent with every request.
        /// </summary>
        public const string UserAgent = "MelveVo-nopCommerce-EConomicIntegration/1.00";

        /// <summary>
        /// The name of the header carrying the My API application secret token.
        /// </summary>
        public const string AppSecretTokenHeader = "X-AppSecretToken";

        /// <summary>
        /// The name of the header carrying the My API agreement grant token.
        /// </summary>
        public const string AgreementGrantTokenHeader = "X-AgreementGrantToken";

        /// <summary>
        /// The name of the header carrying the idempotency key.
        /// </summary>
        public const string IdempotencyHeader = "Idempotency-Key";

        /// <summary>
        /// The name of the response header carrying the from-cache indicator.
        /// </summary>
        public const string ResultFromCacheHeader = "X-ResultFromCache";

        /// <summary>
        /// The name of the response header carrying the rate-limit quota.
        /// </summary>
        public const string RateLimitingHeader = "X-RateLimiting";

        /// <summary>
        /// The name of the response header carrying the action-credit cost.
        /// </summary>
        public const string CallCostHeader = "X-CallCost";

        /// <summary>
        /// The pattern that reads the remaining quota (group 1) and the limit (group 2) from the
        /// rate-limit header.
        /// </summary>
        public const string RateLimitingRegex = @"(\d+)\D+(\d+)";

        /// <summary>
        /// The error given when a request is made without tokens.
        /// </summary>
        public const string ErrorNoTokens = "The e-conomic connection has no tokens. Connect the store to e-conomic first.";

        /// <summary>
        /// The error given when the demo agreement is asked to change data.
        /// </summary>
        public const string ErrorDemoReadOnly = "The e-conomic demo agreement is read-only: nothing can be created, changed or deleted in it.";

        /// <summary>
        /// The error given when a failure carries no message of its own.
        /// </summary>
        public const string UnknownErrorMessage = "Unknown error from e-conomic.";

        /// <summary>
        /// The built-in My API application secret token.
        /// </summary>
        public const string BuiltInAppSecretToken = "";

        /// <summary>
        /// The grant token that activates the demo API.
        /// </summary>
        public const string DemoToken = "demo";

        /// <summary>
        /// The number of seconds to wait for a single request before giving up.
        /// </summary>
        public const int RequestTimeoutSeconds = 60;

        /// <summary>
        /// The number of attempts made for a single request.
        /// </summary>
        public const int MaxAttemptsPerRequest = 4;

        /// <summary>
        /// The minimum time between two requests.
        /// </summary>
        public static TimeSpan MinRequestInterval => TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// The time taken by a rest when the rate-limit quota is nearly spent.
        /// </summary>
        public static TimeSpan LowRateLimitDelay => TimeSpan.FromSeconds(2);

        /// <summary>
        /// The longest a single wait is allowed to be, whatever the server asks for.
        /// </summary>
        public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(30);

        /// <summary>
        /// The IANA identifier of the company time zone used for e-conomic dates.
        /// </summary>
        public const string TimeZoneId = "Europe/Copenhagen";

        /// <summary>
        /// The Windows identifier of the same time zone, for platforms that do not resolve
        /// IANA identifiers.
        /// </summary>
        public const string WindowsTimeZoneId = "Romance Standard Time";

        /// <summary>
        /// The ISO code of the company's own country.
        /// </summary>
        public const string DomesticCountry = "DK";

        /// <summary>
        /// The language code of Danish documents.
        /// </summary>
        public const string DanishLanguage = "da";

        /// <summary>
        /// The language code of English documents.
        /// </summary>
        public const string EnglishLanguage = "en";

        /// <summary>
        /// The name of the unit used for order lines when none is configured.
        /// </summary>
        public const string UnitName = "stk.";

        /// <summary>
        /// The payment terms type that needs an explicit due date on the invoice.
        /// </summary>
        public const string NetPaymentTermsType = "net";

        /// <summary>
        /// The number of entries requested per page when scanning e-conomic.
        /// </summary>
        public const int ListPageSize = 1000;

        /// <summary>
        /// The most pages of a list that a batch loads.
        /// </summary>
        public const int MaxListPages = 20;

        /// <summary>
        /// The number of keys sent in one filtered query, so the URL stays within the
        /// request-line limit.
        /// </summary>
        public const int InFilterBatchSize = 200;

        /// <summary>
        /// The most status queries one run makes.
        /// </summary>
        public const int MaxStatusBatches = 20;

        /// <summary>
        /// The longest a product number may be in e-conomic.
        /// </summary>
        public const int MaxProductNumberLength = 25;

        /// <summary>
        /// The longest a product name may be in e-conomic.
        /// </summary>
        public const int MaxProductNameLength = 300;

        /// <summary>
        /// The longest a product description may be in e-conomic.
        /// </summary>
        public const int MaxProductDescriptionLength = 500;

        /// <summary>
        /// The longest a draft line description may be in e-conomic.
        /// </summary>
        public const int MaxLineDescriptionLength = 2500;

        /// <summary>
        /// The longest a draft heading may be in e-conomic.
        /// </summary>
        public const int MaxHeadingLength = 250;

        /// <summary>
        /// The longest a free-text line may be in e-conomic.
        /// </summary>
        public const int MaxTextLineLength = 1000;

        /// <summary>
        /// The longest a draft other-reference may be in e-conomic.
        /// </summary>
        public const int MaxOtherReferenceLength = 250;

        /// <summary>
        /// The longest a customer name may be in e-conomic.
        /// </summary>
        public const int MaxCustomerNameLength = 255;

        /// <summary>
        /// The longest a VAT number may be in e-conomic.
        /// </summary>
        public const int MaxVatNumberLength = 20;

        /// <summary>
        /// The longest an idempotency key may be.
        /// </summary>
        public const int IdempotencyKeyLength = 64;

        /// <summary>
        /// The product number given to goods when none is mapped.
        /// </summary>
        public const string DefaultProductNumberGoods = "NOP-VARE";

        /// <summary>
        /// The product number given to goods invoiced at no VAT when none is mapped.
        /// </summary>
        public const string DefaultProductNumberGoodsNoVat = "NOP-VARE-0";

        /// <summary>
        /// The product number given to shipping when none is mapped.
        /// </summary>
        public const string DefaultProductNumberShipping = "NOP-FRAGT";

        /// <summary>
        /// The product number given to a payment fee when none is mapped.
        /// </summary>
        public const string DefaultProductNumberPaymentFee = "NOP-GEBYR";

        /// <summary>
        /// The product number given to a gift card when none is mapped.
        /// </summary>
        public const string DefaultProductNumberGiftCard = "NOP-GAVEKORT";

        /// <summary>
        /// The product number given to the balancing line when none is mapped.
        /// </summary>
        public const string DefaultProductNumberRounding = "NOP-AFRUNDING";

        /// <summary>
        /// How many days an uploaded invoice is matched against the finalized ones.
        /// </summary>
        public const int UploadRecoveryDays = 30;

        /// <summary>
        /// The number of orders read per page when scanning nopCommerce.
        /// </summary>
        public const int ScanPageSize = 200;

        /// <summary>
        /// The number of orders sent to e-conomic in one run.
        /// </summary>
        public const int QueueBatchSize = 50;

        /// <summary>
        /// The longest an error may be before it is stored against an order.
        /// </summary>
        public const int MaxLoggedDetailsLength = 100000;

        /// <summary>
        /// The prefix of the order notes this integration writes and recognises.
        /// </summary>
        public const string OrderNotePrefix = "e-conomic.";

        /// <summary>
        /// The number of minutes the dropdown lists are cached for.
        /// </summary>
        public const int ListCacheMinutes = 60;

        /// <summary>
        /// How long a paid-but-unbooked order keeps being retried, counted from the day it
        /// was paid.
        /// </summary>
        public const int MarkPaidRetryDays = 7;

        /// <summary>
        /// The number of paid-but-unbooked orders sent to e-conomic in one batch.
        /// </summary>
        public const int MarkPaidRetryBatchSize = 20;

        /// <summary>
        /// The status given to an order that has been sent to e-conomic but not looked at.
        /// </summary>
        public const string StatusDraft = "draft";

        /// <summary>
        /// The status given to a draft once it has been booked.
        /// </summary>
        public const string StatusBooked = "booked";

        /// <summary>
        /// The status given to an invoice once it has been marked paid.
        /// </summary>
        public const string StatusPaid = "paid";

        /// <summary>
        /// The status given to an invoice once it has been deleted.
        /// </summary>
        public const string StatusDeleted = "deleted";

        /// <summary>
        /// The system name of the message template that tells the customer their invoice has
        /// been sent.
        /// </summary>
        public const string InvoiceEmailTemplateName = "MelveVo.EConomicIntegration.InvoiceCustomerNotification";

        /// <summary>
        /// The system name of the permission to export orders and send invoice documents.
        /// </summary>
        public const string ExportInvoicesPermission = "MelveVo.EConomicIntegration.ExportInvoices";

        /// <summary>
        /// The system name of the permission to manage the integration.
        /// </summary>
        public const string ManageIntegrationPermission = "MelveVo.EConomicIntegration.ManageIntegration";

        /// <summary>
        /// The system name of the permission to view and manage the integration log.
        /// </summary>
        public const string ManageLogsPermission = "MelveVo.EConomicIntegration.ManageLogs";

        /// <summary>
        /// The view of the buttons on the order list.
        /// </summary>
        public const string OrderListButtonsViewPath = "~/Plugins/Misc.EConomicIntegration/Views/OrderListButtons.cshtml";

        /// <summary>
        /// The view of the e-conomic block on the order page.
        /// </summary>
        public const string OrderDetailsBlockViewPath = "~/Plugins/Misc.EConomicIntegration/Views/OrderDetailsBlock.cshtml";

        /// <summary>
        /// The view of the e-conomic buttons on the order page.
        /// </summary>
        public const string OrderActionsViewPath = "~/Plugins/Misc.EConomicIntegration/Views/OrderActions.cshtml";

        /// <summary>
        /// The folder on the file system that holds the downloaded invoice documents.
        /// </summary>
        public const string DocumentsFolder = "~/App_Data/MelveVo.EConomicIntegration/";

        /// <summary>
        /// The attribute that hides the order block on the plugin's own page.
        /// </summary>
        public const string HideOrderBlockAttribute = $"{AdminPageAttributePrefix}.HideOrderBlock";

        /// <summary>
        /// The attribute that hides the product sync search block on the plugin's own page.
        /// </summary>
        public const string HideSyncSearchBlockAttribute = $"{AdminPageAttributePrefix}.HideSyncSearchBlock";

        /// <summary>
        /// The attribute that hides the log search block on this plugin's admin pages.
        /// </summary>
        public const string HideLogSearchBlockAttribute = $"{AdminPageAttributePrefix}.HideLogSearchBlock";

        /// <summary>
        /// The prefix that every attribute on the plugin's own pages shares.
        /// </summary>
        public const string AdminPageAttributePrefix = "FNSEConomicPage";

        /// <summary>
        /// The prefix of the setting that records when an order's status was last checked against e-conomic.
        /// </summary>
        public const string StatusCheckSettingPrefix = $"EConomicIntegrationSettings.LastStatusCheck.";

        /// <summary>
        /// The domestic VAT rate.
        /// </summary>
        public static readonly decimal DomesticVatRate = 25M;

        /// <summary>
        /// The largest drift between nopCommerce's VAT total and the sum of the e-conomic
        /// lines that the balancing line is added to absorb.
        /// </summary>
        public static readonly decimal RoundingTolerance = 0.05M;

        /// <summary>
        /// The largest amount the balancing line is allowed to be.
        /// </summary>
        public static readonly decimal MaxAdjustment = 1.00M;

        /// <summary>
        /// The ISO codes of the EU member states that are not Denmark.
        /// </summary>
        public static IReadOnlyCollection<string> EuCountries { get; } =
            new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
            {
                "AT", "BE", "BG", "HR", "CY", "CZ", "EE", "FI", "FR", "DE", "GR",
                "HU", "IE", "IT", "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO",
                "SK", "SI", "ES", "SE"
            };

        /// <summary>
        /// The delays before each retried send, on top of the first one.
        /// </summary>
        public static TimeSpan[] RetryDelays { get; } =
        {
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(1), TimeSpan.FromHours(2), TimeSpan.FromHours(4),
            TimeSpan.FromHours(8), TimeSpan.FromHours(12), TimeSpan.FromHours(24)
        };

        /// <summary>
        /// How long e-conomic keeps an idempotency key.
        /// </summary>
        public static TimeSpan IdempotencyKeyLifetime => TimeSpan.FromHours(1);

        /// <summary>
        /// How long an admin run waits for the shared lock before giving up and saying so.
        /// </summary>
        public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

        /// <summary>
        /// Builds the link to an e-conomic invoice. A draft is edited in a different part
        /// of the application, so the two numbers are not interchangeable.
        /// </summary>
        public static string? GetInvoiceUrl(int? bookedInvoiceNumber, int? draftInvoiceNumber)
        {
            if (bookedInvoiceNumber > 0)
                return $"{AppBaseUrl}/c5/ajax/sales/invoice/booked/view?bookedInvoiceNumber={bookedInvoiceNumber}";

            if (draftInvoiceNumber > 0)
                return $"{AppBaseUrl}/c5/ajax/sales/invoice/draft/view?draftInvoiceNumber={draftInvoiceNumber}";

            return null;
        }

        /// <summary>
        /// Builds the link to an e-conomic customer.
        /// </summary>
        public static string? GetCustomerUrl(int? customerNumber)
        {
            return customerNumber > 0
                ? $"{AppBaseUrl}/c5/ajax/company/customer/view?customerNumber={customerNumber}"
                : null;
        }
    }
}
