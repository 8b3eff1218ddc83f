/*
 * Turns one nopCommerce order into an e-conomic draft invoice, and turns a booked e-conomic
 * invoice plus a refund record into a draft credit note. BuildAsync drives the invoice path. It
 * calls DecideVatAsync to pick the VAT zone, then turns order items, subtotal variance, discounts,
 * shipping, payment fee, gift cards and reward points into LineDraft objects. It converts those
 * drafts to invoice lines and compares SimulateTotal of the lines with the order total, adding a
 * rounding or correction line when the gap is small enough. Failures do not throw: Error,
 * FailedStep and Retryable are set on the returned draft and the method returns early. Static
 * helpers for rounding, text cleanup, product numbers and agreement-list fallbacks serve both the
 * invoice and the credit note builders, and the instance holds only injected services and
 * settings.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>Maps a nopCommerce order to an e-conomic draft invoice.</summary>
public class EConomicInvoiceBuilder
{
    #region Fields

    /// <summary>
    /// Only PrimaryStoreCurrencyId is read from these settings, so every invoice built here is
    /// stated in the primary store currency code.
    /// </summary>
    private readonly CurrencySettings _currencySettings;
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    /// <summary>
    /// Supplies per-store, per-country mappings that override the built-in VAT zone rules in
    /// DecideVatAsync.
    /// </summary>
    private readonly IEConomicTaxMappingService _taxMappingService;
    private readonly IGiftCardService _giftCardService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderService _orderService;
    /// <summary>
    /// Used only to turn the order's payment system name into a friendly name for the fee line and
    /// the {PaymentMethod} placeholder.
    /// </summary>
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IProductService _productService;
    private readonly IRewardPointService _rewardPointService;
    private readonly IShipmentService _shipmentService;
    /// <summary>
    /// Read by GetTaxAddressAsync to choose which order address decides the VAT country.
    /// </summary>
    private readonly TaxSettings _taxSettings;

    #endregion

    #region Ctor

    /// <summary>
    /// Dependencies are stored as given. No per-order state is kept in fields, so all order data
    /// lives in locals of BuildAsync and BuildCreditNote.
    /// </summary>
    public EConomicInvoiceBuilder(
        CurrencySettings currencySettings,
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IEConomicTaxMappingService taxMappingService,
        IGiftCardService giftCardService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        IOrderService orderService,
        IPaymentPluginManager paymentPluginManager,
        IProductService productService,
        IRewardPointService rewardPointService,
        IShipmentService shipmentService,
        TaxSettings taxSettings)
    {
        _currencySettings = currencySettings;
        _addressService = addressService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _taxMappingService = taxMappingService;
        _giftCardService = giftCardService;
        _languageService = languageService;
        _localizationService = localizationService;
        _orderService = orderService;
        _paymentPluginManager = paymentPluginManager;
        _productService = productService;
        _rewardPointService = rewardPointService;
        _shipmentService = shipmentService;
        _taxSettings = taxSettings;
    }

    #endregion

    #region Common

    /// <summary>Rounds a monetary value to two decimals with away-from-zero midpoints.</summary>
    /// <param name="value">Value to round.</param>
    /// <returns>Rounded value.</returns>
    public static decimal Round2(decimal value)
    {
        // Away-from-zero midpoints turn 2.345 into 2.35 and -2.345 into -2.35, where the default
        // banker's rounding would give 2.34. Every amount compared with the order total goes
        // through this rounding.
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Gets a value indicating whether the order is marked as paid.</summary>
    /// <param name="order">Order.</param>
    /// <returns>Value indicating whether the order is paid.</returns>
    public static bool IsPaid(Order order)
    {
        // Partially refunded orders count as paid, so they get the paid payment terms and a filled
        // {PaidDate}. Fully refunded orders do not count here; BuildCreditNote checks that status
        // separately.
        return order.PaymentStatus == PaymentStatus.Paid || order.PaymentStatus == PaymentStatus.PartiallyRefunded;
    }

    /// <summary>Converts an HTML text to plain text suitable for invoice notes.</summary>
    /// <param name="html">HTML text, can be null.</param>
    /// <returns>Plain text.</returns>
    public static string ToPlainText(string html)
    {
        // Blank input gives an empty string, not null, so callers can join or cut the result
        // without a null check.
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        // Line breaks become spaces before the other tags are stripped, so "Color: Red<br />Size:
        // L" reads "Color: Red Size: L" instead of "Color: RedSize: L".
        var result = Br.Replace(html, " ");
        // Entities are decoded only after tags are removed, so an encoded "&lt;b&gt;" survives as
        // literal text instead of being stripped as a tag.
        result = Tags.Replace(result, string.Empty);
        result = WebUtility.HtmlDecode(result);

        // Each newline-separated piece is trimmed, which also drops "\r", and empty pieces are
        // removed before joining with single spaces: "a\n  \n b" becomes "a b". Runs of spaces
        // inside one piece are kept.
        return string.Join(" ", result
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Trims and shortens text to the e-conomic maximum length.</summary>
    /// <param name="text">Text, can be null.</param>
    /// <param name="maxLength">Maximum length.</param>
    /// <returns>Text or null when empty.</returns>
    public static string Cut(string text, int maxLength)
    {
        // Trimming happens before the length cut, so the limit counts visible characters only.
        // Blank text yields null, so the optional e-conomic fields it feeds stay null instead of
        // holding empty strings.
        return string.IsNullOrWhiteSpace(text) ? null : CommonHelper.EnsureMaximumLength(text.Trim(), maxLength);
    }

    #endregion

    #region Simulation

    /// <summary>Gets a value indicating whether the value qualifies as an e-conomic product number.</summary>
    /// <param name="productNumber">Product number candidate.</param>
    /// <returns>Value indicating validity.</returns>
    public static bool IsValidProductNumber(string productNumber)
    {
        // The trimmed value must be non-empty, fit the e-conomic length limit, and contain only
        // ASCII letters, digits, hyphens and dots. "AB-12.3" passes; "AB 12" and "AB_12" fail.
        return !string.IsNullOrWhiteSpace(productNumber)
            && productNumber.Trim().Length <= EConomicDefaults.MaxProductNumberLength
            && ProductNumberPattern.IsMatch(productNumber.Trim());
    }

    /// <summary>Gets the product number for a product group variant, staying within the maximum length.</summary>
    /// <param name="baseProductNumber">Base product number.</param>
    /// <param name="productGroupNumber">Product group number.</param>
    /// <returns>Product number.</returns>
    public static string GetGroupProductNumber(string baseProductNumber, int productGroupNumber)
    {
        // The suffix is kept whole and the base is shortened instead. With group 12 the suffix is
        // "-12" (3 characters), so a base too long for the limit keeps only its first (limit minus
        // 3) characters. A null base yields just "-12".
        var suffix = $"-{productGroupNumber}";
        var prefix = (baseProductNumber ?? string.Empty).Trim();
        if (prefix.Length + suffix.Length > EConomicDefaults.MaxProductNumberLength)
            prefix = prefix[..(EConomicDefaults.MaxProductNumberLength - suffix.Length)];

        return prefix + suffix;
    }

    /// <summary>Resolves the unit used for order lines, falling back to the standard unit or the first unit of the agreement when none is configured.</summary>
    /// <param name="settings">Integration settings.</param>
    /// <param name="lists">Agreement lists.</param>
    /// <returns>Unit number or 0 when it cannot be resolved.</returns>
    public static int ResolveUnitNumber(EConomicIntegrationSettings settings, EConomicAgreementLists lists)
    {
        // A configured unit wins. Otherwise the first unit whose trimmed name equals
        // EConomicDefaults.UnitName (ignoring case) is used, then the first unit of the agreement.
        // A result of 0 makes ToInvoiceLine leave the unit reference off.
        if (settings.UnitNumber > 0)
            return settings.UnitNumber;

        var units = lists?.Units ?? new List<EConomicUnit>();
        var unit = units.FirstOrDefault(unit => string.Equals(unit.Name?.Trim(), EConomicDefaults.UnitName, StringComparison.InvariantCultureIgnoreCase));

        return unit?.UnitNumber ?? units.FirstOrDefault()?.UnitNumber ?? 0;
    }

    /// <summary>Resolves the payment terms number and whether it is a cash payment.</summary>
    /// <param name="configuredNumber">Configured payment terms number, 0 to use the agreement default.</param>
    /// <param name="lists">Agreement lists.</param>
    /// <returns>Payment terms number, payment terms type and days of credit.</returns>
    public static (int Number, string Type, int DaysOfCredit) ResolvePaymentTerms(int configuredNumber, EConomicAgreementLists lists)
    {
        // Fallback order is the configured number, then the agreement default, then the first
        // payment term of the agreement, then 0. BuildAsync rejects 0, and BuildCreditNote falls
        // back to the booked invoice's terms.
        var number = configuredNumber > 0 ? configuredNumber : lists?.DefaultPaymentTermsNumber ?? 0;
        if (number <= 0)
            number = lists?.PaymentTerms?.FirstOrDefault()?.PaymentTermsNumber ?? 0;

        // Type and days come from the list entry with the resolved number. A configured number
        // that is missing from the list still comes back as Number but with a null Type, so
        // callers set no due date.
        var terms = lists?.PaymentTerms?.FirstOrDefault(item => item.PaymentTermsNumber == number);

        return (number, terms?.PaymentTermsType, terms?.DaysOfCredit ?? 0);
    }

    /// <summary>Resolves the customer group number, falling back to the first one of the agreement.</summary>
    /// <param name="settings">Integration settings.</param>
    /// <param name="lists">Agreement lists.</param>
    /// <returns>Customer group number or 0 when it cannot be resolved.</returns>
    public static int ResolveCustomerGroupNumber(EConomicIntegrationSettings settings, EConomicAgreementLists lists)
    {
        // Non-positive settings fall back to the first customer group of the agreement, or 0 when
        // the lists are missing or empty.
        return settings.CustomerGroupNumber > 0
            ? settings.CustomerGroupNumber
            : lists?.CustomerGroups?.FirstOrDefault()?.CustomerGroupNumber ?? 0;
    }

    /// <summary>Resolves the product group used for VAT charged order lines.</summary>
    /// <param name="settings">Integration settings.</param>
    /// <param name="lists">Agreement lists.</param>
    /// <returns>Product group number or 0 when it cannot be resolved.</returns>
    public static int ResolveVatProductGroupNumber(EConomicIntegrationSettings settings, EConomicAgreementLists lists)
    {
        // Non-positive settings fall back to the first product group in the agreement lists, or 0
        // when there is none.
        return settings.ProductGroupNumberVat > 0
            ? settings.ProductGroupNumberVat
            : lists?.ProductGroups?.FirstOrDefault()?.ProductGroupNumber ?? 0;
    }

    /// <summary>Gets the address the taxes are based on, following the store tax settings.</summary>
    /// <param name="order">Order.</param>
    /// <returns>Address.</returns>
    protected virtual async Task<Address> GetTaxAddressAsync(Order order)
    {
        // For TaxBasedOn.BillingAddress the result stays null on purpose: the billing-address
        // lookup at the end then supplies it.
        Address result = null;
        switch (_taxSettings.TaxBasedOn)
        {
            case TaxBasedOn.BillingAddress:
                break;
            case TaxBasedOn.ShippingAddress:
                // A pickup point address is used only when the order is picked up in store, the
                // store taxes by pickup point, and the order has a pickup address id. Otherwise
                // the shipping address is used. With neither, the method falls through to the
                // billing address.
                if (order.PickupInStore && _taxSettings.TaxBasedOnPickupPointAddress && order.PickupAddressId.HasValue)
                    result = await _addressService.GetAddressByIdAsync(order.PickupAddressId.Value);
                else if (order.ShippingAddressId.HasValue)
                    result = await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value);

                break;
            case TaxBasedOn.DefaultAddress:
                // If the store's default tax address id does not resolve, the billing-address
                // fallback below applies.
                result = await _addressService.GetAddressByIdAsync(_taxSettings.DefaultTaxAddressId);
                break;
        }

        // Any address choice that found nothing, and any TaxBasedOn value not handled above, ends
        // with the billing address.
        return result ?? await _addressService.GetAddressByIdAsync(order.BillingAddressId);
    }

    /// <summary>Gets the two letter ISO country code of an address.</summary>
    /// <param name="address">Address, can be null.</param>
    /// <returns>Country code, upper case, or null.</returns>
    protected virtual async Task<string> GetCountryCodeAsync(Address address)
    {
        // A missing address or a CountryId of 0 skips the lookup and returns null; DecideVatAsync
        // treats that null as "DK".
        var countryId = address?.CountryId ?? 0;
        if (countryId == 0)
            return null;

        var country = await _countryService.GetCountryByIdAsync(countryId);

        // Trimmed and upper-cased so that comparisons with "DK" and EConomicDefaults.EuCountries
        // see a uniform format.
        return country?.TwoLetterIsoCode?.Trim().ToUpperInvariant();
    }

    /// <summary>Gets the country name of an address.</summary>
    /// <param name="address">Address, can be null.</param>
    /// <returns>Country name or null.</returns>
    protected virtual async Task<string> GetCountryNameAsync(Address address)
    {
        // Gives the readable country name, which is used for recipient, delivery and customer
        // address fields, while the ISO code drives VAT decisions.
        var countryId = address?.CountryId ?? 0;
        if (countryId == 0)
            return null;

        var country = await _countryService.GetCountryByIdAsync(countryId);

        return country?.Name?.Trim();
    }

    /// <summary>Gets the friendly name of the payment plugin used for an order.</summary>
    /// <param name="order">Order.</param>
    /// <returns>Payment method name.</returns>
    public virtual async Task<string> GetPaymentMethodNameAsync(Order order)
    {
        // Orders without a payment method yield an empty string, so placeholders and fee
        // descriptions simply lose that part.
        if (string.IsNullOrWhiteSpace(order.PaymentMethodSystemName))
            return string.Empty;

        // Any exception while loading the plugin is swallowed and the system name is returned, so
        // a missing or failing payment plugin does not stop invoicing.
        try
        {
            var plugin = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);

            return plugin?.PluginDescriptor?.FriendlyName ?? order.PaymentMethodSystemName;
        }
        catch
        {
            return order.PaymentMethodSystemName;
        }
    }

    /// <summary>Gets the currency code of the primary store currency.</summary>
    /// <returns>Currency code.</returns>
    public virtual async Task<string> GetPrimaryCurrencyCodeAsync()
    {
        // Returns null when the primary currency is missing or has no code; BuildAsync then stops
        // with a non-retryable error.
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        return currency?.CurrencyCode?.Trim().ToUpperInvariant();
    }

    /// <summary>Gets the product number used for a product according to the product key setting.</summary>
    /// <param name="settings">Integration settings.</param>
    /// <param name="product">Product.</param>
    /// <param name="attributesXml">Attributes XML.</param>
    /// <returns>Product number.</returns>
    public virtual async Task<string> GetProductNumberAsync(EConomicIntegrationSettings settings, Product product, string attributesXml)
    {
        string result;
        // Mpn, Gtin and Id select their value explicitly. Every other ProductKey value, including
        // the SKU setting, falls to the SKU branch. The nopCommerce format calls take the
        // attributes XML so that an attribute combination's own value can be returned.
        switch (settings.ProductKey)
        {
            case ProductKey.ManufacturerPartNumber:
                result = await _productService.FormatMpnAsync(product, attributesXml);
                break;
            case ProductKey.Gtin:
                result = await _productService.FormatGtinAsync(product, attributesXml);
                break;
            case ProductKey.Id:
                result = product.Id.ToString();
                break;
            default:
                result = await _productService.FormatSkuAsync(product, attributesXml);
                break;
        }

        // A null result becomes an empty string, which IsValidProductNumber rejects and BuildAsync
        // reports as a warning.
        return result?.Trim() ?? string.Empty;
    }

    /// <summary>Gets the language e-conomic should render pdf documents in.</summary>
    /// <param name="order">Order.</param>
    /// <param name="settings">Integration settings.</param>
    /// <returns>Language code.</returns>
    public virtual async Task<string> GetDocumentLanguageAsync(Order order, EConomicIntegrationSettings settings)
    {
        // Only CustomerLanguage looks at the order. It yields Danish when the customer's language
        // culture starts with EConomicDefaults.DanishLanguage (ignoring case), and English
        // otherwise, including when the language no longer exists. Any other setting value gives
        // Danish.
        switch (settings.DocumentLanguage)
        {
            case DocumentLanguage.English:
                return EConomicDefaults.EnglishLanguage;
            case DocumentLanguage.CustomerLanguage:
                var language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);

                return language?.LanguageCulture?.StartsWith(EConomicDefaults.DanishLanguage, StringComparison.InvariantCultureIgnoreCase) == true
                    ? EConomicDefaults.DanishLanguage
                    : EConomicDefaults.EnglishLanguage;
            default:
                return EConomicDefaults.DanishLanguage;
        }
    }

    /// <summary>Gets the invoice date according to the settings.</summary>
    /// <param name="order">Order.</param>
    /// <param name="settings">Integration settings.</param>
    /// <returns>Invoice date.</returns>
    public virtual DateTime GetDocumentDate(Order order, EConomicIntegrationSettings settings)
    {
        // Every choice is expressed as a Danish local date. OrderPaid falls back to the creation
        // date for unpaid orders, and any unhandled setting value uses today's date in Danish
        // time.
        switch (settings.InvoiceDateSource)
        {
            case InvoiceDateSource.OrderCreated:
                return EConomicHttpClient.ToDanishDate(order.CreatedOnUtc);
            case InvoiceDateSource.OrderPaid:
                return EConomicHttpClient.ToDanishDate(order.PaidDateUtc ?? order.CreatedOnUtc);
            default:
                return EConomicHttpClient.GetDanishToday();
        }
    }

    /// <summary>Gets the invoice delivery date according to the settings.</summary>
    /// <param name="order">Order.</param>
    /// <param name="settings">Integration settings.</param>
    /// <param name="documentDate">Document date used as fallback.</param>
    /// <returns>Delivery date.</returns>
    protected virtual async Task<DateTime> GetShippingDateAsync(Order order, EConomicIntegrationSettings settings, DateTime documentDate)
    {
        // ShippedDate uses the earliest ShippedDateUtc among the order's shipments and falls back
        // to the document date when no shipment has one. Unhandled setting values also use the
        // document date.
        switch (settings.ShippingDateSource)
        {
            case ShippingDateSource.ShippedDate:
                var shippedDate = (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id, true))
                    .Where(shipment => shipment.ShippedDateUtc.HasValue)
                    .OrderBy(shipment => shipment.ShippedDateUtc)
                    .FirstOrDefault()?.ShippedDateUtc;

                return shippedDate.HasValue ? EConomicHttpClient.ToDanishDate(shippedDate.Value) : documentDate;
            case ShippingDateSource.OrderDate:
                return EConomicHttpClient.ToDanishDate(order.CreatedOnUtc);
            default:
                return documentDate;
        }
    }

    /// <summary>Formats a note template replacing the standard placeholders.</summary>
    /// <param name="template">Template.</param>
    /// <param name="order">Order.</param>
    /// <param name="store">Store.</param>
    /// <param name="language">Language of dates.</param>
    /// <returns>Formatted template.</returns>
    public virtual async Task<string> FormatTemplateAsync(string template, Order order, Store store, string language)
    {
        // A blank template returns null, which lets BuildAsync substitute its default heading and
        // lets Cut drop empty text lines.
        if (string.IsNullOrWhiteSpace(template))
            return null;

        // The billing address feeds {CustomerEmail} and {CustomerName}; a missing address leaves
        // both empty.
        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        // {PaidDate} is filled when the order counts as paid or has a paid date. A paid order
        // without PaidDateUtc uses the current time, and an unpaid order without a date gets an
        // empty string.
        var paidDate = IsPaid(order) || order.PaidDateUtc.HasValue
            ? EConomicDocumentTexts.FormatDate(language, EConomicHttpClient.ToDanishDate(order.PaidDateUtc ?? DateTime.UtcNow))
            : string.Empty;

        // Matching ignores case, so "{orderdate}" is also replaced. {OrderNumber} falls back to
        // the numeric id, {CustomerName} is trimmed so a missing first or last name leaves no
        // stray space, and {TransactionId} prefers the capture id. Removing "\r" normalises
        // Windows line breaks to "\n".
        var result = template
            .Replace("{OrderNumber}", order.CustomOrderNumber ?? order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
            .Replace("{OrderId}", order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
            .Replace("{OrderDate}", EConomicDocumentTexts.FormatDate(language, EConomicHttpClient.ToDanishDate(order.CreatedOnUtc)), StringComparison.InvariantCultureIgnoreCase)
            .Replace("{PaidDate}", paidDate, StringComparison.InvariantCultureIgnoreCase)
            .Replace("{Store}", store?.Name ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("{ShippingMethod}", order.ShippingMethod ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("{CustomerEmail}", billingAddress?.Email ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("{CustomerName}", $"{billingAddress?.FirstName} {billingAddress?.LastName}".Trim(), StringComparison.InvariantCultureIgnoreCase)
            .Replace("{TransactionId}", order.CaptureTransactionId ?? order.AuthorizationTransactionId ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("\r", string.Empty);

        // The payment plugin is loaded only when the placeholder is actually present.
        if (result.Contains("{PaymentMethod}", StringComparison.InvariantCultureIgnoreCase))
        {
            var paymentMethod = await GetPaymentMethodNameAsync(order);
            result = result.Replace("{PaymentMethod}", paymentMethod, StringComparison.InvariantCultureIgnoreCase);
        }

        // A template that reduces to whitespace after substitution returns null, just like an
        // empty template.
        return string.IsNullOrWhiteSpace(result) ? null : result.Trim();
    }

    #endregion

    #region Lines

    /// <summary>Gets the tax rate of a line, snapped to the closest rate used by the order.</summary>
    /// <param name="amountExclTax">Amount excluding tax.</param>
    /// <param name="amountInclTax">Amount including tax.</param>
    /// <param name="orderRates">Tax rates of the order.</param>
    /// <returns>Tax rate in percent.</returns>
    protected static decimal GetLineRate(decimal amountExclTax, decimal amountInclTax, IList<decimal> orderRates)
    {
        // The rate is read back from the amounts: tax is gross minus net, and a tax that rounds to
        // zero, or a zero net that would divide by zero, gives 0%.
        var tax = amountInclTax - amountExclTax;
        if (Round2(tax) == 0 || amountExclTax == 0)
            return 0;

        // With net 79.99 and gross 99.99 the tax is 20.00 and the computed rate is about 25.003.
        var computed = tax / amountExclTax * 100;
        // Zero is left out of the candidates so a taxed line never snaps to 0%. If the order has
        // rates {0, 25}, the 25.003 above snaps to 25. With no positive order rates, the computed
        // value is rounded to one decimal (25.0). On equal distance, the rate listed first wins
        // because OrderBy keeps input order.
        var rates = orderRates.Where(rate => rate > 0).ToList();

        return Math.Round(rates.Any()
            ? rates.OrderBy(candidate => Math.Abs(candidate - computed)).First()
            : Math.Round(computed, 1, MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Checks a line tax rate against the VAT zone of the order.</summary>
    /// <param name="rate">Line tax rate.</param>
    /// <param name="decision">VAT decision.</param>
    /// <param name="lineName">Line name used in the error.</param>
    /// <returns>Rate used for the simulation and an error, if any.</returns>
    protected static (decimal Rate, string Error) CheckLineRate(decimal rate, VatDecision decision, string lineName)
    {
        // Each line's rate is checked against the order's zone kind. The returned Rate is what
        // SimulateTotal uses, so it may differ from the line's own Rate.
        switch (decision.Kind)
        {
            case VatZoneKind.Domestic:
                if (rate == 0)
                    return (0, null);

                // Domestic lines within half a point of EConomicDefaults.DomesticVatRate are
                // snapped to that exact rate, so a computed rate 0.3 below it passes as the
                // domestic rate. Anything further away becomes an error that names the line.
                if (Math.Abs(rate - EConomicDefaults.DomesticVatRate) <= 0.5M)
                    return (EConomicDefaults.DomesticVatRate, null);

                return (rate, $"The tax rate {rate:0.##}% of {lineName} does not fit the domestic VAT zone. " +
                    $"Domestic lines must carry 0% or {EConomicDefaults.DomesticVatRate:0.##}% VAT. " +
                    "Check the tax category or add a tax mapping.");
            // Country zones pass any rate through unchanged with no check.
            case VatZoneKind.Country:
                return (rate, null);
            // DomesticExempt, Eu and Abroad zones accept only 0%. The simulated rate is 0 even
            // when an error is returned.
            default:
                var error = rate == 0
                    ? null
                    : $"The tax rate {rate:0.##}% of {lineName} is not allowed in VAT zone {decision.Kind}. " +
                      "Lines in this VAT zone must not carry VAT.";

                return (0, error);
        }
    }

    /// <summary>Adds a discount, split over the tax rates of the goods lines.</summary>
    /// <param name="lines">Lines.</param>
    /// <param name="name">Line name.</param>
    /// <param name="language">Document language.</param>
    /// <param name="discountExclTax">Discount excluding tax.</param>
    /// <param name="discountInclTax">Discount including tax.</param>
    /// <param name="goodsProduct">Product number per tax rate.</param>
    /// <param name="goodsCandidate">Product candidate per tax rate.</param>
    protected static void AddSplitDiscount(List<LineDraft> lines, string name, string language, decimal discountExclTax, decimal discountInclTax,
        Func<decimal, string> goodsProduct, Func<decimal, EConomicProductCandidate> goodsCandidate)
    {
        // Only goods lines (items and the subtotal variance line) form the basis. They are grouped
        // by their order rate, groups with a non-positive gross total are dropped, and the largest
        // group comes first. Discount lines added here keep IsGoods false, so a later call does
        // not split over earlier discounts.
        var groups = lines
            .Where(line => line.IsGoods)
            .GroupBy(line => line.Rate)
            .Select(group => (Rate: group.Key, SimulatedRate: group.First().SimulatedRate, Total: group.Sum(line => line.AmountInclTax)))
            .Where(group => group.Total > 0)
            .OrderByDescending(group => group.Total)
            .ToList();

        var total = groups.Sum(group => group.Total);
        // With no qualifying group, or only one, a single unsplit line carries the passed net and
        // gross amounts. When there are no groups, the default tuple gives it rate 0 and therefore
        // the no-VAT goods product.
        if (!groups.Any() || total <= 0 || groups.Count == 1)
        {
            var rate = groups.FirstOrDefault().Rate;
            lines.Add(new LineDraft
            {
                Description = name,
                AmountExclTax = -discountExclTax,
                AmountInclTax = -discountInclTax,
                Rate = rate,
                SimulatedRate = groups.FirstOrDefault().SimulatedRate,
                ProductNumber = goodsProduct(rate),
                Candidate = goodsCandidate(rate)
            });

            return;
        }

        // Each group's gross share is rounded and the last group takes whatever is left, so the
        // gross parts always add up to discountInclTax. Net per group is derived from that group's
        // own rate. Example: groups 25% with gross 750 and 0% with gross 250, discount 100: the
        // first gets 75.00 gross and 60.00 net, the last gets 25.00 gross and 25.00 net.
        var remaining = discountInclTax;
        for (var i = 0; i < groups.Count; i++)
        {
            var isLast = i == groups.Count - 1;
            var share = groups[i].Total / total;
            var amountInclTax = isLast ? remaining : Round2(discountInclTax * share);
            var amountExclTax = Round2(amountInclTax * 100 / (100 + groups[i].Rate));
            remaining -= amountInclTax;

            // Amounts are stored negated so the discount reduces the invoice. The description gets
            // the formatted rate so split lines can be told apart.
            lines.Add(new LineDraft
            {
                Description = $"{name} ({EConomicDocumentTexts.FormatRate(language, groups[i].Rate)})",
                AmountExclTax = -amountExclTax,
                AmountInclTax = -amountInclTax,
                Rate = groups[i].Rate,
                SimulatedRate = groups[i].SimulatedRate,
                ProductNumber = goodsProduct(groups[i].Rate),
                Candidate = goodsCandidate(groups[i].Rate)
            });
        }
    }

    /// <summary>Gets the error used when the simulated invoice total deviates too much from the order total.</summary>
    /// <param name="orderTotal">Order total.</param>
    /// <param name="difference">Difference.</param>
    /// <param name="currencyCode">Currency code.</param>
    /// <returns>Error.</returns>
    protected static string GetDifferenceError(decimal orderTotal, decimal difference, string currencyCode)
    {
        // Produced only when the gap between the order total and the simulated lines is larger
        // than EConomicDefaults.MaxAdjustment, the biggest amount that a rounding or correction
        // line may absorb.
        return $"The invoice total does not match the order total {orderTotal:0.00} {currencyCode}: the difference of {difference:0.00} {currencyCode} exceeds {EConomicDefaults.MaxAdjustment:0.00} " +
            "and cannot be booked as a rounding line. Check the taxes and discounts of the order.";
    }

    /// <summary>Simulates the gross total e-conomic calculates for a set of lines.</summary>
    /// <param name="lines">Lines with their tax rates.</param>
    /// <returns>Gross total.</returns>
    public static decimal SimulateTotal(IEnumerable<(EConomicInvoiceLine Line, decimal Rate)> lines)
    {
        // Missing quantity counts as 1, and missing price and discount count as 0. Each line's net
        // is rounded on its own, but VAT is rounded once per rate on the summed net. Two 25% lines
        // of 10.01 net give 20.02 + round(5.005) = 25.03, where rounding VAT per line would give
        // 25.02.
        var total = decimal.Zero;
        foreach (var group in lines.GroupBy(item => item.Rate))
        {
            var net = group.Sum(item => Round2((item.Line.Quantity ?? 1) * (item.Line.UnitNetPrice ?? 0) * (1 - (item.Line.DiscountPercentage ?? 0) / 100)));
            total += net + Round2(net * group.Key / 100);
        }

        return total;
    }

    /// <summary>Converts a line draft to an e-conomic invoice line.</summary>
    /// <param name="line">Line draft.</param>
    /// <param name="unitNumber">Unit number, 0 for none.</param>
    /// <returns>Invoice line.</returns>
    protected static EConomicInvoiceLine ToInvoiceLine(LineDraft line, int unitNumber)
    {
        // Non-positive quantities become 1, which also prevents a division by zero below. Drafts
        // without an explicit unit price get amount divided by quantity: 100.00 over 3 gives
        // 33.33, and the 0.01 lost here later shows up in the invoice variance.
        var quantity = Round2(line.Quantity <= 0 ? 1 : line.Quantity);
        var unitNetPrice = line.UnitNetPrice ?? Round2(line.AmountExclTax / quantity);

        // DiscountPercentage is always 0 because discounts travel as separate negative lines. A
        // unit number of 0 omits the unit reference, and a blank description becomes "Line".
        return new EConomicInvoiceLine
        {
            Description = Cut(string.IsNullOrWhiteSpace(line.Description) ? "Line" : line.Description, EConomicDefaults.MaxLineDescriptionLength),
            Quantity = quantity,
            UnitNetPrice = unitNetPrice,
            DiscountPercentage = 0,
            Unit = unitNumber > 0 ? new EConomicUnitReference { UnitNumber = unitNumber } : null,
            Product = new EConomicProductReference { ProductNumber = line.ProductNumber }
        };
    }

    /// <summary>Numbers the lines in their order.</summary>
    /// <param name="lines">Lines.</param>
    public static void NumberLines(IList<EConomicInvoiceLine> lines)
    {
        // LineNumber and SortKey both take the 1-based list position, so the list order is the
        // order on the document. Callers run this after the rounding line has been appended.
        for (var i = 0; i < lines.Count; i++)
        {
            lines[i].LineNumber = i + 1;
            lines[i].SortKey = i + 1;
        }
    }

    /// <summary>Describes an invoice line before it is converted.</summary>
    protected class LineDraft
    {
        /// <summary>Gets or sets the description.</summary>
        public string Description { get; set; }

        /// <summary>Gets or sets the unit net price, null to derive it from the amount.</summary>
        public decimal? UnitNetPrice { get; set; }

        /// <summary>Gets or sets the amount excluding tax.</summary>
        public decimal AmountExclTax { get; set; }

        /// <summary>Gets or sets the amount including tax.</summary>
        public decimal AmountInclTax { get; set; }

        /// <summary>Gets or sets the tax rate of the order line.</summary>
        public decimal Rate { get; set; }

        /// <summary>Gets or sets the tax rate used for the simulation.</summary>
        public decimal SimulatedRate { get; set; }

        /// <summary>Gets or sets the product number.</summary>
        public string ProductNumber { get; set; }

        /// <summary>Gets or sets the product candidate.</summary>
        public EConomicProductCandidate Candidate { get; set; }

        /// <summary>Gets or sets a value indicating whether the line holds goods.</summary>
        public bool IsGoods { get; set; }

        /// <summary>Gets or sets the quantity.</summary>
        public decimal Quantity { get; set; } = 1;
    }

    #endregion

    #region VAT

    /// <summary>Describes how an order should be invoiced in e-conomic.</summary>
    public class VatDecision
    {
        /// <summary>Gets or sets the draft VAT zone number.</summary>
        public int VatZoneNumber { get; set; }

        /// <summary>Gets or sets the VAT zone kind.</summary>
        public VatZoneKind Kind { get; set; }

        /// <summary>Gets or sets the product group used for VAT charged lines.</summary>
        public int ProductGroupNumber { get; set; }

        /// <summary>Gets or sets the ISO country code of the tax address.</summary>
        public string CountryCode { get; set; }

        /// <summary>Gets or sets a value indicating whether the order is a business order with a stated VAT number.</summary>
        public bool IsBusiness { get; set; }

        /// <summary>Gets or sets a value indicating whether the order carries VAT.</summary>
        public bool TaxCharged { get; set; }

        /// <summary>Gets or sets an error when the order cannot be invoiced according to the settings.</summary>
        public string Error { get; set; }

        /// <summary>Gets a value indicating whether the order is posted without VAT.</summary>
        public bool IsVatFree => Kind is VatZoneKind.DomesticExempt or VatZoneKind.Eu or VatZoneKind.Abroad;
    }

    /// <summary>Gets the VAT decision for an order.</summary>
    /// <param name="order">Order.</param>
    /// <param name="settings">Integration settings.</param>
    /// <returns>VAT decision.</returns>
    public virtual async Task<VatDecision> DecideVatAsync(Order order, EConomicIntegrationSettings settings)
    {
        // The VAT country comes from the tax address chosen by the store's tax settings. An
        // unknown country is treated as "DK". Business means the order states a VAT number, and
        // TaxCharged ignores sub-cent order tax.
        var taxAddress = await GetTaxAddressAsync(order);
        var countryCode = await GetCountryCodeAsync(taxAddress) ?? "DK";
        var decision = new VatDecision
        {
            CountryCode = countryCode,
            IsBusiness = !string.IsNullOrWhiteSpace(order.VatNumber),
            TaxCharged = Round2(order.OrderTax) != 0
        };

        // Zone numbers fall back to 1 to 4 when unset, and these same numbers are used below to
        // classify a mapped zone.
        var domestic = NumberOrDefault(settings.DomesticVatZoneNumber, 1);
        var eu = NumberOrDefault(settings.EuVatZoneNumber, 2);
        var abroad = NumberOrDefault(settings.AbroadVatZoneNumber, 3);
        var domesticExempt = NumberOrDefault(settings.DomesticExemptVatZoneNumber, 4);

        // A mapping is looked up by store, tax country id (0 without an address) and business
        // flag. A mapping with a positive zone number decides alone. Its zone is classified by
        // comparing it with the configured numbers, domestic first; a number matching none of them
        // becomes a Country zone, whose line rates CheckLineRate does not check.
        var mapping = await _taxMappingService.ResolveAsync(order.StoreId, taxAddress?.CountryId ?? 0, decision.IsBusiness);
        if (mapping is { VatZoneNumber: > 0 })
        {
            decision.VatZoneNumber = mapping.VatZoneNumber;
            decision.ProductGroupNumber = mapping.ProductGroupNumber;
            decision.Kind = mapping.VatZoneNumber == domestic
                ? VatZoneKind.Domestic
                : mapping.VatZoneNumber == domesticExempt
                    ? VatZoneKind.DomesticExempt
                    : mapping.VatZoneNumber == eu
                        ? VatZoneKind.Eu
                        : mapping.VatZoneNumber == abroad ? VatZoneKind.Abroad : VatZoneKind.Country;

            return decision;
        }

        // Denmark is Domestic when the order carries tax and DomesticExempt when it does not.
        if (string.Equals(countryCode, "DK", StringComparison.InvariantCultureIgnoreCase))
        {
            decision.Kind = decision.TaxCharged
                ? VatZoneKind.Domestic
                : VatZoneKind.DomesticExempt;
        }
        else if (EConomicDefaults.EuCountries.Contains(countryCode))
        {
            // EU orders without tax go to the EU zone. EU orders with tax but no mapping fail when
            // country VAT zones are enabled. Otherwise they use the domestic zone, where any rate
            // more than half a point from the domestic rate later fails CheckLineRate.
            if (!decision.TaxCharged)
            {
                decision.Kind = VatZoneKind.Eu;
            }
            else if (settings.UseCountryVatZones)
            {
                decision.Kind = VatZoneKind.Domestic;
                decision.Error = $"The order carries VAT but has no tax mapping for " +
                    $"{(decision.IsBusiness ? "business" : "consumer")} orders in EU country {countryCode}. " +
                    $"Configure nopCommerce country VAT zones or add a mapping for {countryCode} before invoicing this order.";
            }
            else
            {
                decision.Kind = VatZoneKind.Domestic;
            }
        }
        else
        {
            // Every other country is Abroad, with or without tax. BuildAsync rejects taxed Abroad
            // orders because the zone is VAT-free.
            decision.Kind = VatZoneKind.Abroad;
        }

        // The Country kind never reaches this point (it only comes from mappings), so the discard
        // branch maps Abroad.
        decision.VatZoneNumber = decision.Kind switch
        {
            VatZoneKind.Domestic => domestic,
            VatZoneKind.Eu => eu,
            VatZoneKind.DomesticExempt => domesticExempt,
            _ => abroad
        };

        return decision;
    }

    #endregion

    #region Invoice building

    /// <summary>Builds the draft invoice for an order with all simulations done.</summary>
    /// <param name="order">Order.</param>
    /// <param name="settings">Integration settings.</param>
    /// <param name="store">Store of the order.</param>
    /// <param name="lists">Agreement lists.</param>
    /// <returns>Draft invoice prepared for posting.</returns>
    public virtual async Task<EConomicInvoiceDraft> BuildAsync(Order order, EConomicIntegrationSettings settings, Store store, EConomicAgreementLists lists)
    {
        // Language, reference and expected total are set first so that even an early-failing draft
        // carries them.
        var draft = new EConomicInvoiceDraft();
        draft.Language = await GetDocumentLanguageAsync(order, settings);
        // The reference is the custom order number, or the id when there is none, cut to the
        // e-conomic limit. Credit notes append "-n" to the same base through
        // GetCreditNoteReference.
        draft.OtherReference = CommonHelper.EnsureMaximumLength(order.CustomOrderNumber ?? order.Id.ToString(), EConomicDefaults.MaxOtherReferenceLength);
        // The expected total is rounded to cents and later compared with the simulated line total.
        draft.ExpectedTotal = Round2(order.OrderTotal);

        var currencyCode = await GetPrimaryCurrencyCodeAsync();
        // The currency check comes before any VAT or line work, so a store without a resolvable
        // primary currency never produces lines.
        if (string.IsNullOrWhiteSpace(currencyCode))
        {
            draft.Error = "The primary store currency code could not be resolved.";
            draft.Retryable = false;
            return draft;
        }

        // Negative totals are rejected; a zero total continues.
        if (draft.ExpectedTotal < 0)
        {
            draft.Error = "Negative orders without order lines (pure credit adjustments) cannot be converted to an invoice.";
            draft.Retryable = false;
            return draft;
        }

        // Zone number and kind are copied before the error check, so a failing draft still shows
        // which zone was chosen.
        var decision = await DecideVatAsync(order, settings);
        draft.VatZoneNumber = decision.VatZoneNumber;
        draft.VatZoneKind = decision.Kind;
        if (!string.IsNullOrEmpty(decision.Error))
        {
            draft.Error = decision.Error;
            draft.FailedStep = EConomicLogType.Tax;
            draft.Retryable = false;
            return draft;
        }

        // This catches mappings that point at a VAT-free zone while the order carries tax, and
        // taxed orders to countries outside Denmark and the EU.
        if (decision.IsVatFree && decision.TaxCharged)
        {
            draft.Error = $"The order carries {order.OrderTax} tax, which is not allowed in VAT zone " +
                $"{decision.Kind}. The tax mapping points at the wrong VAT zone ({decision.VatZoneNumber}).";
            draft.FailedStep = EConomicLogType.Tax;
            draft.Retryable = false;
            return draft;
        }

        // Blank product number settings fall back to built-in default numbers, and configured ones
        // are trimmed.
        var unitNumber = ResolveUnitNumber(settings, lists);
        var goodsNoVatProduct = TextOrDefault(settings.ProductNumberGoodsNoVat, "VARE-UDEN-MOMS");
        var goodsVatProduct = TextOrDefault(settings.ProductNumberGoods, "VARE");
        var shippingProduct = TextOrDefault(settings.ProductNumberShipping, "FRAGT");
        var paymentProduct = TextOrDefault(settings.ProductNumberPaymentFee, "BETALING");
        var giftCardProduct = TextOrDefault(settings.ProductNumberGiftCard, "GAVEKORT");
        var roundingProduct = TextOrDefault(settings.ProductNumberRounding, "AFRUNDING");

        // A mapped product group gets its own goods product, numbered "<goods number>-<group>"
        // with the plain goods number as fallback. It is registered in draft.GroupProducts and
        // used by VAT-charged goods and discount lines.
        EConomicProductCandidate groupCandidate = null;
        if (decision.ProductGroupNumber > 0)
        {
            groupCandidate = new EConomicProductCandidate
            {
                ProductNumber = GetGroupProductNumber(goodsVatProduct, decision.ProductGroupNumber),
                FallbackProductNumber = goodsVatProduct,
                Name = $"{EConomicDocumentTexts.Get(draft.Language, EConomicDocumentTexts.GroupProductName)} {decision.ProductGroupNumber}",
                ProductGroupNumber = decision.ProductGroupNumber,
                UnitNumber = unitNumber
            };

            draft.GroupProducts.Add(groupCandidate);
        }

        // Only the rate keys of the order's tax summary are kept, as snapping targets for
        // GetLineRate. A null parse result gives an empty list, so rates are then computed from
        // the amounts alone.
        var taxRates = _orderService.ParseTaxRates(order, order.TaxRates)?.Keys.ToList() ?? new List<decimal>();
        // Zero-rate lines use the no-VAT goods product. Taxed lines use the group product when a
        // mapping set one, and the plain goods product otherwise.
        string ProductNumberFor(decimal rate)
        {
            return rate == 0 ? goodsNoVatProduct : groupCandidate?.ProductNumber ?? goodsVatProduct;
        }

        // Only taxed lines are tied to the group candidate; zero-rate lines get no candidate.
        EConomicProductCandidate CandidateFor(decimal rate)
        {
            return rate == 0 ? null : groupCandidate;
        }

        var lines = new List<LineDraft>();
        var productTotal = decimal.Zero;
        var productTotalInclTax = decimal.Zero;
        // Any product mode other than GenericProducts ties item lines to per-product candidates
        // below.
        var perProduct = settings.ProductMode != ProductMode.GenericProducts;
        // Keys ignore case, so items with "ab-1" and "AB-1" share one product candidate.
        var products = new Dictionary<string, EConomicProductCandidate>(StringComparer.InvariantCultureIgnoreCase);
        // Checks the line against the VAT decision. On failure it fills the draft's error fields
        // and returns false without adding the line, and the caller must then return the draft. On
        // success the checked rate, possibly snapped to the domestic rate, is stored for the
        // simulation.
        bool TryAddLine(LineDraft line, string lineName)
        {
            var (rate, rateError) = CheckLineRate(line.Rate, decision, lineName);
            if (!string.IsNullOrEmpty(rateError))
            {
                draft.Error = rateError;
                draft.FailedStep = EConomicLogType.Tax;
                draft.Retryable = false;
                return false;
            }

            line.SimulatedRate = rate;
            lines.Add(line);

            return true;
        }

        // Items are processed in the order the service returns them, which becomes their order on
        // the invoice.
        foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            // A deleted product stops the build with a Product failure, because name, SKU and
            // product number cannot be resolved.
            if (product == null)
            {
                draft.Error = $"Order item {item.Id} points at product {item.ProductId}, which no longer exists.";
                draft.FailedStep = EConomicLogType.Product;
                draft.Retryable = false;
                return draft;
            }

            // Running item totals let the subtotal check below detect amounts not carried by any
            // item line.
            productTotal += item.PriceExclTax;
            productTotalInclTax += item.PriceInclTax;

            // The name is taken in the customer's language, with the base product name when no
            // localized value exists.
            var productName = await _localizationService.GetLocalizedAsync(product, x => x.Name, order.CustomerLanguageId);
            if (string.IsNullOrWhiteSpace(productName))
                productName = product.Name;

            var sku = await _productService.FormatSkuAsync(product, item.AttributesXml);
            // Non-blank parts are joined with " / ", for example "Shirt / Color: Red / <SKU
            // label>: TS-1". The attribute HTML is flattened with ToPlainText first.
            var description = string.Join(" / ", new[]
            {
                productName,
                ToPlainText(item.AttributeDescription),
                string.IsNullOrWhiteSpace(sku) ? null : $"{EConomicDocumentTexts.Get(draft.Language, EConomicDocumentTexts.Sku)}: {sku.Trim()}"
            }.Where(part => !string.IsNullOrWhiteSpace(part)));

            // A non-positive quantity counts as 1 so the unit price division below is defined.
            var quantity = item.Quantity > 0 ? item.Quantity : 1;
            // The rate comes from the item's net and gross prices, not from the product's tax
            // category.
            var rate = GetLineRate(item.PriceExclTax, item.PriceInclTax, taxRates);
            // The unit price is rounded per unit, so 3 units for 10.00 become 3.33 each (9.99 in
            // total). The missing cent is absorbed by the variance line at the end.
            var line = new LineDraft
            {
                Description = description,
                Quantity = quantity,
                UnitNetPrice = Round2(item.PriceExclTax / quantity),
                AmountExclTax = item.PriceExclTax,
                AmountInclTax = item.PriceInclTax,
                Rate = rate,
                ProductNumber = ProductNumberFor(rate),
                Candidate = CandidateFor(rate),
                IsGoods = true
            };

            // When the rate check fails, the SKU of the failing item is also put on the draft.
            if (!TryAddLine(line, $"'{productName}'"))
            {
                draft.Sku = sku;
                return draft;
            }

            // Per-product mode ties the line to a product candidate keyed by the configured
            // product key.
            if (perProduct)
            {
                var productNumber = await GetProductNumberAsync(settings, product, item.AttributesXml);
                // An unusable product number only adds a warning. The line was already added with
                // the goods product, so only the candidate binding is skipped.
                if (!IsValidProductNumber(productNumber))
                {
                    draft.Warnings.Add(string.IsNullOrWhiteSpace(productNumber)
                        ? $"Product '{productName}' has no {settings.ProductKey} value - the goods line {line.ProductNumber} is used."
                        : $"The {settings.ProductKey} '{productNumber}' of product '{productName}' is longer than {EConomicDefaults.MaxProductNumberLength} characters and cannot be used as an e-conomic product number - the goods line {line.ProductNumber} is used.");

                    continue;
                }

                productNumber = productNumber.Trim();
                // The first item with a given number creates the candidate from its name, short
                // description, unit price and GTIN. Later items with the same number reuse that
                // candidate unchanged.
                if (!products.TryGetValue(productNumber, out var candidate))
                {
                    // Zero-rate items outside VAT-free zones get the configured no-VAT product
                    // group. All other items, including those in VAT-free zones, get the VAT
                    // product group with its agreement fallback.
                    candidate = new EConomicProductCandidate
                    {
                        ProductNumber = productNumber,
                        Name = Cut(productName, EConomicDefaults.MaxProductNameLength),
                        Description = Cut(ToPlainText(product.ShortDescription), EConomicDefaults.MaxProductDescriptionLength),
                        ProductGroupNumber = rate == 0 && !decision.IsVatFree
                            ? settings.ProductGroupNumberNoVat
                            : ResolveVatProductGroupNumber(settings, lists),
                        UnitNumber = unitNumber,
                        SalesPrice = Round2(item.UnitPriceExclTax),
                        BarCode = Cut(await _productService.FormatGtinAsync(product, item.AttributesXml), 50)
                    };

                    products[productNumber] = candidate;
                    draft.ProductCandidates.Add(candidate);
                }

                // The fallback is set only once, so it is the goods product number of the first
                // line bound to the candidate.
                candidate.FallbackProductNumber ??= line.ProductNumber;
                // The line still carries the goods product number; the candidate only receives the
                // converted invoice line in its Lines list.
                line.Candidate = candidate;
            }
        }

        // Subtotal amounts that no item carries (checkout attribute prices, for instance) become
        // one goods line. Example: a subtotal of 110.00 net over items of 100.00 gives a 10.00
        // variance, and because the line counts as goods, later discounts are split over it too.
        var subtotalVariance = order.OrderSubtotalExclTax - productTotal;
        var subtotalVarianceInclTax = order.OrderSubtotalInclTax - productTotalInclTax;
        if (Round2(subtotalVariance) != 0 || Round2(subtotalVarianceInclTax) != 0)
        {
            var name = EConomicDocumentTexts.Get(draft.Language, EConomicDocumentTexts.VarianceLine);
            var checkoutAttributes = ToPlainText(order.CheckoutAttributeDescription);
            var rate = GetLineRate(subtotalVariance, subtotalVarianceInclTax, taxRates);
            if (!TryAddLine(new LineDraft
            {
                Description = string.IsNullOrWhiteSpace(checkoutAttributes) ? name : $"{name} / {checkoutAttributes}",
                AmountExclTax = subtotalVariance,
                AmountInclTax = subtotalVarianceInclTax,
                Rate = rate,
                ProductNumber = ProductNumberFor(rate),
                Candidate = CandidateFor(rate),
                IsGoods = true
            }, name))
                return draft;
        }
        // The subtotal discount is split by rate over the goods lines, using both the net and
        // gross amounts the order stores.
        if (Round2(order.OrderSubTotalDiscountExclTax) != 0 || Round2(order.OrderSubTotalDiscountInclTax) != 0)
        {
            AddSplitDiscount(lines, EConomicDocumentTexts.Get(draft.Language, EConomicDocumentTexts.Discount), draft.Language,
                order.OrderSubTotalDiscountExclTax, order.OrderSubTotalDiscountInclTax, ProductNumberFor, CandidateFor);
        }
        // Shipping is not a goods line, so no discount is spread onto it. A zero rate outside
        // VAT-free zones uses the no-VAT goods product, and every other case uses the shipping
        // product; no product candidate is attached.
        if (order.OrderShippingExclTax != 0 || order.OrderShippingInclTax != 0)
        {
            var name = EConomicDocumentTexts.Get(draft.Language, EConomicDocumentTexts.Shipping);
            var rate = GetLineRate(order.OrderShippingExclTax, order.OrderShippingInclTax, taxRates);
            if (!TryAddLine(new LineDraft
            {
                Description = string.IsNullOrWhiteSpace(order.ShippingMethod) ? name : $"{name}: {order.ShippingMethod}",
                AmountExclTax = order.OrderShippingExclTax,
                AmountInclTax = order.OrderShippingInclTax,
                Rate = rate,
                ProductNumber = rate == 0 && !decision.IsVatFree ? goodsNoVatProduct : shippingProduct
            }, name))
                return draft;
        }

        // The payment fee follows the same product rules as shipping, and its description names
        // the payment method when one resolves.
        if (order.PaymentMethodAdditionalFeeExclTax != 0 || order.PaymentMethodAdditionalFeeInclTax != 0)
        {
            var paymentMethodName = await GetPaymentMethodNameAsync(order);
            var name = EConomicDocumentTexts.Get(draft.Language, EConomicDocumentTexts.PaymentFee);
            var rate = GetLineRate(order.PaymentMethodAdditionalFeeExclTax, order.PaymentMethodAdditionalFeeInclTax, taxRates);
            if (!TryAddLine(new LineDraft
            {
                Description = string.IsNullOrWhiteSpace(paymentMethodName) ? name : $"{name}: {paymentMethodName}",
                AmountExclTax = order.PaymentMethodAdditionalFeeExclTax,
                AmountInclTax = order.PaymentMethodAdditionalFeeInclTax,
                Rate = rate,
                ProductNumber = rate == 0 && !decision.IsVatFree ? goodsNoVatProduct : paymentProduct
            }, name))
                return draft;
        }
        // The order-level discount is handled as a gross amount and its net is derived from the
        // goods rates. With one rate group the net is discount × 100 / (100 + rate). With several,
        // each group's gross share is converted by its own rate: a 50.00 discount over 25% goods
        // of 800 and 0% goods of 200 gives 40 × 100/125 + 10 = 42.00 net. Without goods lines, net
        // equals gross.
        if (Round2(order.OrderDiscount) != 0)
        {
            var goodsGroups = lines.Where(line => line.IsGoods).GroupBy(line => line.Rate).ToList();
            var documentLevelDiscount = order.OrderDiscount;
            if (goodsGroups.Count == 1)
                documentLevelDiscount = Round2(order.OrderDiscount * 100 / (100 + goodsGroups[0].Key));
            else if (goodsGroups.Count > 1)
            {
                var totalBase = goodsGroups.Sum(group => group.Sum(line => line.AmountInclTax));
                documentLevelDiscount = totalBase > 0
                    ? Round2(goodsGroups.Sum(group => order.OrderDiscount * group.Sum(line => line.AmountInclTax) / totalBase * 100 / (100 + group.Key)))
                    : order.OrderDiscount;
            }

            // In VAT-free zones the gross discount is also passed as the net amount, so no VAT
            // portion is taken off.
            AddSplitDiscount(lines, EConomicDocumentTexts.Get(draft.Language, EConomicDocumentTexts.DiscountShare), draft.Language,
                decision.IsVatFree ? order.OrderDiscount : documentLevelDiscount, order.OrderDiscount, ProductNumberFor, CandidateFor);
        }
        // Each non-zero gift card usage becomes a negative line with equal net and gross amounts
        // and rate 0. The coupon code is added to the description when the card still exists.
        foreach (var usage in await _giftCardService.GetGiftCardUsageHistoryAsync(order))
        {
            if (usage.UsedValue == 0)
                continue;

            var giftCard = await _giftCardService.GetGiftCardByIdAsync(usage.GiftCardId);
            var baseText = EConomicDocumentTexts.Get(draft.Language, EConomicDocumentTexts.GiftCard);
            lines.Add(new LineDraft
            {
                Description = string.IsNullOrWhiteSpace(giftCard?.GiftCardCouponCode) ? baseText : $"{baseText} {giftCard.GiftCardCouponCode}",
                AmountExclTax = -usage.UsedValue,
                AmountInclTax = -usage.UsedValue,
                ProductNumber = giftCardProduct
            });
        }
        // Redeemed reward points become a negative line for the used amount, booked on the gift
        // card product, with the absolute number of points in the description.
        if (order.RedeemedRewardPointsEntryId.HasValue)
        {
            var rewardHistory = await _rewardPointService
                .GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);

            if (rewardHistory != null && rewardHistory.UsedAmount != 0)
            {
                lines.Add(new LineDraft
                {
                    Description = $"{EConomicDocumentTexts.Get(draft.Language, EConomicDocumentTexts.RewardPoints)}: {Math.Abs(rewardHistory.Points)}",
                    AmountExclTax = -rewardHistory.UsedAmount,
                    AmountInclTax = -rewardHistory.UsedAmount,
                    ProductNumber = giftCardProduct
                });
            }
        }

        // The converted lines keep their checked rates for SimulateTotal. Candidates receive the
        // same invoice line objects, so later changes to a line, such as numbering, are also
        // visible through the candidate lists.
        var invoiceLines = new List<(EConomicInvoiceLine Line, decimal Rate)>();
        foreach (var line in lines)
        {
            var invoiceLine = ToInvoiceLine(line, unitNumber);
            invoiceLine.Product.ProductNumber = line.ProductNumber;
            line.Candidate?.Lines.Add(invoiceLine);
            invoiceLines.Add((invoiceLine, line.SimulatedRate));
        }

        // A positive variance means the lines fall short of the order total. Expected 99.99
        // against simulated 99.98 gives 0.01.
        var variance = draft.ExpectedTotal - SimulateTotal(invoiceLines);
        if (Math.Abs(variance) > EConomicDefaults.MaxAdjustment)
        {
            draft.Error = GetDifferenceError(draft.ExpectedTotal, variance, currencyCode);
            draft.FailedStep = EConomicLogType.Tax;
            draft.Retryable = false;
            return draft;
        }

        // Any remaining variance is booked as a 0% line whose net equals the variance. Within the
        // rounding tolerance it is labeled as rounding and stays silent; above the tolerance it is
        // labeled as a correction and a warning is added.
        if (variance != 0)
        {
            if (Math.Abs(variance) > EConomicDefaults.RoundingTolerance)
            {
                draft.Warnings.Add($"The order total {draft.ExpectedTotal} {currencyCode} deviates from the invoice lines by {variance} {currencyCode}: " +
                    "a correcting line is added. The invoice may not reflect the order exactly, for example partial captures or post-order modifications.");
            }

            draft.RoundingLine = ToInvoiceLine(new LineDraft
            {
                Description = EConomicDocumentTexts.Get(draft.Language, Math.Abs(variance) <= EConomicDefaults.RoundingTolerance ? EConomicDocumentTexts.RoundingLine : EConomicDocumentTexts.CorrectionLine),
                AmountExclTax = variance,
                AmountInclTax = variance,
                ProductNumber = roundingProduct
            }, unitNumber);

            // Rate 0 keeps the line's contribution to the total exactly equal to the variance. The
            // line is also kept separately in draft.RoundingLine.
            invoiceLines.Add((draft.RoundingLine, 0));
        }

        // With no lines the simulated total is 0, so this point is reached only when the expected
        // total is also 0. Small positive totals get a rounding line, and larger ones already
        // failed the difference check.
        if (!invoiceLines.Any())
        {
            draft.Error = "The order has no content to invoice.";
            draft.Retryable = false;
            return draft;
        }

        // The recipient's VAT zone is the decided zone, so it always matches the zone the line
        // rates were checked against.
        var recipient = await PrepareRecipientAsync(order, decision.VatZoneNumber);
        if (recipient == null)
        {
            draft.Error = "The order has no billing address.";
            draft.Retryable = false;
            return draft;
        }

        var documentDate = GetDocumentDate(order, settings);
        // Paid orders use the paid terms setting and others the unpaid one; both fall back to the
        // agreement through ResolvePaymentTerms.
        var paymentTerms = ResolvePaymentTerms(IsPaid(order) ? settings.PaidPaymentTermsNumber : settings.UnpaidPaymentTermsNumber, lists);
        if (paymentTerms.Number <= 0)
        {
            draft.Error = "No payment term could be resolved. Configure a payment term in the agreement or in the plugin.";
            draft.Retryable = false;
            return draft;
        }

        // The configured heading template falls back to the default heading with the order number
        // and creation date.
        var heading = await FormatTemplateAsync(settings.NotesHeading, order, store, draft.Language);
        if (string.IsNullOrWhiteSpace(heading))
            heading = EConomicDocumentTexts.Format(draft.Language, EConomicDocumentTexts.DefaultNotesHeading, order.CustomOrderNumber, EConomicDocumentTexts.FormatDate(draft.Language, EConomicHttpClient.ToDanishDate(order.CreatedOnUtc)));

        // Numbering runs after the rounding line has been appended, so it becomes the last line.
        var sharedLines = invoiceLines.Select(item => item.Line).ToList();
        NumberLines(sharedLines);

        // A due date is sent only for net-type payment terms, set 14 days after the document date;
        // other term types leave it null. The layout is omitted when none is configured, and the
        // delivery date follows ShippingDateSource with the document date as fallback.
        draft.Invoice = new EConomicDraftInvoice
        {
            Date = EConomicHttpClient.FormatDate(documentDate),
            DueDate = string.Equals(paymentTerms.Type, EConomicDefaults.NetPaymentTermsType, StringComparison.InvariantCultureIgnoreCase)
                ? EConomicHttpClient.FormatDate(documentDate.AddDays(14))
                : null,
            Currency = currencyCode,
            Recipient = recipient,
            Delivery = await PrepareDeliveryAsync(order, await GetShippingDateAsync(order, settings, documentDate)),
            Layout = settings.LayoutNumber > 0 ? new EConomicLayoutReference { LayoutNumber = settings.LayoutNumber } : null,
            PaymentTerms = new EConomicPaymentTermsReference { PaymentTermsNumber = paymentTerms.Number },
            Notes = new EConomicNotes
            {
                Heading = Cut(heading, EConomicDefaults.MaxHeadingLength),
                TextLine1 = Cut(await FormatTemplateAsync(settings.NotesTextLine1, order, store, draft.Language), EConomicDefaults.MaxTextLineLength),
                TextLine2 = Cut(await FormatTemplateAsync(settings.NotesTextLine2, order, store, draft.Language), EConomicDefaults.MaxTextLineLength)
            },
            References = new EConomicReferences { Other = draft.OtherReference },
            Lines = sharedLines
        };

        // Only per-customer mode attaches new customer data; otherwise NewCustomer and
        // CustomerEmail stay unset.
        if (settings.CustomerMode == CustomerMode.PerCustomer)
        {
            var (customer, email) = await PrepareCustomerAsync(order, settings, lists, decision.VatZoneNumber, currencyCode);
            draft.NewCustomer = customer;
            draft.CustomerEmail = email;
        }

        return draft;
    }

    /// <summary>Prepares the recipient of an order.</summary>
    /// <param name="order">Order.</param>
    /// <param name="vatZoneNumber">VAT zone number.</param>
    /// <returns>Recipient, can be null.</returns>
    protected virtual async Task<EConomicRecipient> PrepareRecipientAsync(Order order, int vatZoneNumber)
    {
        // Without a billing address there is no recipient, and BuildAsync fails the draft.
        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        if (billingAddress == null)
            return null;

        var fullName = $"{billingAddress.FirstName} {billingAddress.LastName}".Trim();
        // The name falls back from company, to full name, to email, to "Order #<number>", so
        // e-conomic always receives a non-blank name.
        var name = !string.IsNullOrWhiteSpace(billingAddress.Company) ? billingAddress.Company.Trim() : fullName;
        if (string.IsNullOrWhiteSpace(name))
            name = billingAddress.Email;

        if (string.IsNullOrWhiteSpace(name))
            name = $"Order #{order.CustomOrderNumber}";

        // Address lines are joined with ", " after dropping blank parts, and the results are cut
        // to the field limits used here.
        var address = string.Join(", ", new[] { billingAddress.Address1, billingAddress.Address2 }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part.Trim()));

        return new EConomicRecipient
        {
            Name = Cut(name, 250),
            Address = Cut(address, 250),
            Zip = Cut(billingAddress.ZipPostalCode, 50),
            City = Cut(billingAddress.City, 250),
            Country = Cut(await GetCountryNameAsync(billingAddress), 50),
            VatZone = new EConomicVatZoneReference { VatZoneNumber = vatZoneNumber }
        };
    }

    /// <summary>Prepares the delivery information of an order.</summary>
    /// <param name="order">Order.</param>
    /// <param name="deliveryDate">Delivery date.</param>
    /// <returns>Delivery, can be null.</returns>
    protected virtual async Task<EConomicDelivery> PrepareDeliveryAsync(Order order, DateTime deliveryDate)
    {
        // The shipping address is preferred. A pickup address is used only for in-store pickup.
        // With neither, the delivery carries just its date.
        var address = order.ShippingAddressId.HasValue
            ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value)
            : order.PickupInStore && order.PickupAddressId.HasValue
                ? await _addressService.GetAddressByIdAsync(order.PickupAddressId.Value)
                : null;

        var delivery = new EConomicDelivery { DeliveryDate = EConomicHttpClient.FormatDate(deliveryDate) };
        if (address == null)
            return delivery;

        // The delivery address text starts with the company or person name, then the street lines,
        // all joined with ", ".
        var name = !string.IsNullOrWhiteSpace(address.Company) ? address.Company.Trim() : $"{address.FirstName} {address.LastName}".Trim();
        var lines = string.Join(", ", new[] { name, address.Address1, address.Address2 }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part.Trim()));

        delivery.Address = Cut(lines, 255);
        delivery.Zip= Cut(address.ZipPostalCode, 30);
        delivery.City = Cut(address.City, 50);
        delivery.Country = Cut(await GetCountryNameAsync(address), 50);

        return delivery;
    }

    /// <summary>Prepares the customer data of a per customer mode order.</summary>
    /// <param name="order">Order.</param>
    /// <param name="settings">Integration settings.</param>
    /// <param name="lists">Agreement lists.</param>
    /// <param name="vatZoneNumber">VAT zone number.</param>
    /// <param name="currencyCode">Currency code.</param>
    /// <returns>Customer and email.</returns>
    public virtual async Task<(EConomicCustomer Customer, string Email)> PrepareCustomerAsync(Order order, EConomicIntegrationSettings settings, EConomicAgreementLists lists, int vatZoneNumber, string currencyCode)
    {
        // The email falls back from the billing address to the customer account's email.
        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var email = billingAddress?.Email?.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            email = customer?.Email?.Trim();
        }

        var fullName = $"{billingAddress?.FirstName} {billingAddress?.LastName}".Trim();
        var company = !string.IsNullOrWhiteSpace(billingAddress?.Company) ? billingAddress.Company.Trim() : null;
        // The company is used as customer name only when UseCompanyAsCustomer is set and a company
        // exists. A blank full name then falls back to company, email and finally "Customer <id>".
        var name = settings.UseCompanyAsCustomer && company != null ? company : fullName;
        if (string.IsNullOrWhiteSpace(name))
            name = company ?? email ?? $"Customer {order.CustomerId}";

        // Danish status is read from the billing address country, not the tax address. A Danish
        // customer's VAT number keeps only its digits as the corporate identification number ("DK
        // 12 34" becomes "1234"). Other countries keep the VAT number with spaces removed, in the
        // VAT number field.
        var country = await GetCountryCodeAsync(billingAddress);
        var vatNumber = order.VatNumber?.Trim();
        var isDanish = string.Equals(country, EConomicDefaults.DomesticCountry, StringComparison.InvariantCultureIgnoreCase);

        // New customers always get the unpaid payment terms, whatever the order's payment state.
        return (new EConomicCustomer
        {
            Name = Cut(name, EConomicDefaults.MaxCustomerNameLength),
            Email = Cut(email, 255),
            Address = Cut(string.Join(", ", new[] { billingAddress?.Address1, billingAddress?.Address2 }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part.Trim())), 510),
            Zip = Cut(billingAddress?.ZipPostalCode, 30),
            City = Cut(billingAddress?.City, 50),
            Country = Cut(await GetCountryNameAsync(billingAddress), 50),
            Currency = currencyCode,
            VatZone = new EConomicVatZoneReference { VatZoneNumber = vatZoneNumber },
            CustomerGroup = new EConomicCustomerGroupReference { CustomerGroupNumber = ResolveCustomerGroupNumber(settings, lists) },
            PaymentTerms = new EConomicPaymentTermsReference { PaymentTermsNumber = ResolvePaymentTerms(settings.UnpaidPaymentTermsNumber, lists).Number },
            TelephoneAndFaxNumber = Cut(billingAddress?.PhoneNumber, 255),
            CorporateIdentificationNumber = isDanish && !string.IsNullOrWhiteSpace(vatNumber)
                ? Cut(new string(vatNumber.Where(char.IsDigit).ToArray()), 40)
                : null,
            VatNumber = !isDanish && !string.IsNullOrWhiteSpace(vatNumber)
                ? Cut(vatNumber.Replace(" ", string.Empty), EConomicDefaults.MaxVatNumberLength)
                : null
        }, email);
    }

    /// <summary>Prepares the shared customer data for shared customers mode.</summary>
    /// <param name="settings">Integration settings.</param>
    /// <param name="lists">Agreement lists.</param>
    /// <param name="currencyCode">Currency code.</param>
    /// <returns>Customer.</returns>
    public virtual EConomicCustomer BuildSharedCustomer(EConomicIntegrationSettings settings, EConomicAgreementLists lists, string currencyCode)
    {
        // The shared customer is always placed in the domestic VAT zone, or zone 1 when none is
        // configured, and is named "Web shop" unless a name is set.
        return new EConomicCustomer
        {
            Name = Cut(TextOrDefault(settings.SharedCustomerName, "Web shop"), EConomicDefaults.MaxCustomerNameLength),
            Currency = currencyCode,
            VatZone = new EConomicVatZoneReference { VatZoneNumber = settings.DomesticVatZoneNumber > 0 ? settings.DomesticVatZoneNumber : 1 },
            CustomerGroup = new EConomicCustomerGroupReference { CustomerGroupNumber = ResolveCustomerGroupNumber(settings, lists) },
            PaymentTerms = new EConomicPaymentTermsReference { PaymentTermsNumber = ResolvePaymentTerms(settings.UnpaidPaymentTermsNumber, lists).Number }
        };
    }

    #endregion

    #region Credit notes

    /// <summary>Builds a draft credit note against a booked invoice.</summary>
    /// <param name="order">Order.</param>
    /// <param name="settings">Integration settings.</param>
    /// <param name="invoice">Booked invoice to credit.</param>
    /// <param name="refund">Refund sync record, contains the refunded amount for partial refunds.</param>
    /// <param name="sequence">Sequence number used when an order has several credit notes.</param>
    /// <param name="remainingAmount">Remaining amount not covered by other credit notes, null for full credits.</param>
    /// <param name="lists">Agreement lists.</param>
    /// <param name="language">Document language.</param>
    /// <returns>Draft credit note, credited gross total and rounding line.</returns>
    public virtual (EConomicDraftInvoice Invoice, decimal Variance, EConomicInvoiceLine Rounding) BuildCreditNote(
        Order order, EConomicIntegrationSettings settings, EConomicBookedInvoice invoice, EConomicRefundSync refund,
        int sequence, decimal? remainingAmount, EConomicAgreementLists lists, string language)
    {
        var unitNumber = ResolveUnitNumber(settings, lists);
        var roundingProduct = TextOrDefault(settings.ProductNumberRounding, "AFRUNDING");
        // The credit is full only when the refund is not partial and no remaining amount is
        // passed. A full credit against an invoice without product lines falls into the
        // amount-based branch below.
        var isFull = refund.RefundType != EConomicRefundType.Partial && remainingAmount == null;
        // Invoice lines without a product reference, such as text-only lines, are ignored in both
        // branches.
        var invoiceLines = (invoice.Lines ?? new List<EConomicInvoiceLine>()).Where(line => line.Product != null).ToList();
        var lines = new List<(EConomicInvoiceLine Line, decimal Rate)>();
        decimal variance;
        EConomicInvoiceLine roundingLine = null;

        if (isFull && invoiceLines.Any())
        {
            // A full credit mirrors each line with its quantity negated and price, discount, unit
            // and product kept. Each line is paired with its booked VAT rate.
            foreach (var line in invoiceLines)
            {
                lines.Add((new EConomicInvoiceLine
                {
                    Description = line.Description,
                    Quantity = -(line.Quantity ?? 1),
                    UnitNetPrice = line.UnitNetPrice,
                    DiscountPercentage = line.DiscountPercentage ?? 0,
                    Unit = line.Unit != null ? new EConomicUnitReference { UnitNumber = line.Unit.UnitNumber } : null,
                    Product = new EConomicProductReference { ProductNumber = line.Product.ProductNumber }
                }, line.VatRate ?? 0));
            }

            // The credited gross is the invoice's gross amount, or the rounded refund amount when
            // the invoice has none, negated.
            variance = -(invoice.GrossAmount ?? Round2(refund.Amount));
        }
        else
        {
            // The remaining amount takes precedence over the refund amount. The booked lines are
            // grouped by VAT rate, with gross = net + VAT per group. Each group uses the product
            // of its largest net line, and only positive groups are kept, largest first.
            var amount = Round2(remainingAmount ?? refund.Amount);
            var groups = invoiceLines
                .GroupBy(line => line.VatRate ?? 0)
                .Select(group => (Rate: group.Key, Total: group.Sum(line => (line.TotalNetAmount ?? 0) + (line.VatAmount ?? 0)), ProductNumber: group.OrderByDescending(line => line.TotalNetAmount ?? 0).First().Product.ProductNumber))
                .Where(group => group.Total > 0)
                .OrderByDescending(group => group.Total)
                .ToList();

            // Without any usable group, the whole amount goes on one 0% line with the no-VAT goods
            // product.
            if (!groups.Any())
                groups.Add((0M, amount, TextOrDefault(settings.ProductNumberGoodsNoVat, "VARE-UDEN-MOMS")));

            var basisTotal = groups.Sum(group => group.Total);
            var remaining = amount;
            var description = EConomicDocumentTexts.Get(language, EConomicDocumentTexts.CreditRefund);
            // Shares are proportional to group gross and the last group takes the remainder.
            // Example: 100.00 over 25% gross 600 and 0% gross 400 gives 60.00 gross (net -48.00)
            // and 40.00 (net -40.00). Zero shares produce no line.
            for (var i = 0; i < groups.Count; i++)
            {
                var group = groups[i];
                var groupAmount = i == groups.Count - 1 ? remaining : Round2(amount * group.Total / basisTotal);
                remaining -= groupAmount;
                if (groupAmount == 0)
                    continue;

                lines.Add((new EConomicInvoiceLine
                {
                    Description = groups.Count > 1 ? $"{description} ({EConomicDocumentTexts.FormatRate(language, group.Rate)})" : description,
                    Quantity = 1,
                    UnitNetPrice = -Round2(groupAmount * 100 / (100 + group.Rate)),
                    DiscountPercentage = 0,
                    Unit = unitNumber > 0 ? new EConomicUnitReference { UnitNumber = unitNumber } : null,
                    Product = new EConomicProductReference { ProductNumber = group.ProductNumber }
                }, group.Rate));
            }

            // The target simulated total is exactly -amount.
            var difference = -amount - SimulateTotal(lines);
            if (difference != 0)
            {
                // Each taxed line in turn has its unit price nudged by +0.01, then -0.01, and the
                // price is restored when neither hits the target. The tuple is a copy, but its
                // Line is the same object held in the list, so the nudged price is what
                // SimulateTotal sees. Example: 10.02 at 25% gives net -8.02 with VAT -2.01 (total
                // -10.03); neither nudge reaches -10.02, so a rounding line follows.
                foreach (var line in lines.Where(item => item.Rate > 0))
                {
                    var originalUnitNetPrice = line.Line.UnitNetPrice ?? 0;
                    foreach (var adjustment in new[] { 0.01M, -0.01M })
                    {
                        line.Line.UnitNetPrice = originalUnitNetPrice + adjustment;
                        if (-amount - SimulateTotal(lines) == 0)
                            break;

                        line.Line.UnitNetPrice = originalUnitNetPrice;
                    }

                    difference = -amount - SimulateTotal(lines);
                    if (difference == 0)
                        break;
                }
            }

            // Whatever difference is left becomes a 0% line whose price equals the difference
            // (0.01 in the example above). It is also returned to the caller.
            if (difference != 0)
            {
                roundingLine = new EConomicInvoiceLine
                {
                    Description = EConomicDocumentTexts.Get(language, EConomicDocumentTexts.RefundRounding),
                    Quantity = 1,
                    UnitNetPrice = difference,
                    DiscountPercentage = 0,
                    Unit = unitNumber > 0 ? new EConomicUnitReference { UnitNumber = unitNumber } : null,
                    Product = new EConomicProductReference { ProductNumber = roundingProduct }
                };

                lines.Add((roundingLine, 0));
            }

            // For amount-based credits the returned value is the intended credited gross, not the
            // booked invoice total.
            variance = -amount;
        }

        // Fully refunded orders also count as paid here. When nothing resolves, the booked
        // invoice's own payment terms are reused.
        var paymentTerms = ResolvePaymentTerms(IsPaid(order) || order.PaymentStatus == PaymentStatus.Refunded ? settings.PaidPaymentTermsNumber : settings.UnpaidPaymentTermsNumber, lists);
        if (paymentTerms.Number <= 0)
            paymentTerms.Number = invoice.PaymentTerms?.PaymentTermsNumber ?? 0;

        // Credit notes are dated today in Danish time, with a 14-day due date for net-type terms.
        var today = EConomicHttpClient.GetDanishToday();

        var sharedLines = lines.Select(item => item.Line).ToList();
        NumberLines(sharedLines);

        // Currency, customer, recipient and layout are copied from the booked invoice rather than
        // recomputed from the current order.
        var draft = new EConomicDraftInvoice
        {
            Date = EConomicHttpClient.FormatDate(today),
            DueDate = string.Equals(paymentTerms.Type, EConomicDefaults.NetPaymentTermsType, StringComparison.InvariantCultureIgnoreCase)
                ? EConomicHttpClient.FormatDate(today.AddDays(14))
                : null,
            Currency = invoice.Currency,
            Customer = invoice.Customer != null ? new EConomicCustomerReference { CustomerNumber = invoice.Customer.CustomerNumber } : null,
            Recipient = invoice.Recipient != null ? new EConomicRecipient
            {
                Name = invoice.Recipient.Name,
                Address = invoice.Recipient.Address,
                Zip = invoice.Recipient.Zip,
                City = invoice.Recipient.City,
                Country = invoice.Recipient.Country,
                Ean = invoice.Recipient.Ean,
                VatZone = invoice.Recipient.VatZone != null ? new EConomicVatZoneReference { VatZoneNumber = invoice.Recipient.VatZone.VatZoneNumber } : null
            } : null,
            Layout = invoice.Layout != null ? new EConomicLayoutReference { LayoutNumber = invoice.Layout.LayoutNumber } : null,
            PaymentTerms = paymentTerms.Number > 0 ? new EConomicPaymentTermsReference { PaymentTermsNumber = paymentTerms.Number } : null
        };

        // Only Void refunds get the full-credit heading; every other refund type uses the partial
        // heading.
        var noteKey = refund.RefundType == EConomicRefundType.Void
            ? EConomicDocumentTexts.CreditNoteHeadingFull
            : EConomicDocumentTexts.CreditNoteHeadingPartial;

        // The heading names the booked invoice number, "?" when it is missing, and the order
        // number. From the second credit note on, the sequence is appended in parentheses.
        var heading = EConomicDocumentTexts.Format(language, noteKey, invoice.BookedInvoiceNumber?.ToString() ?? "?", order.CustomOrderNumber);
        if (sequence > 1)
            heading += $"({sequence})";

        draft.Notes = new EConomicNotes { Heading = Cut(heading, EConomicDefaults.MaxHeadingLength) };
        draft.References = new EConomicReferences { Other = GetCreditNoteReference(order, sequence) };
        draft.Lines = sharedLines;

        return (draft, variance, roundingLine);
    }

    /// <summary>Gets the external reference used to identify a credit note of an order.</summary>
    /// <param name="order">Order.</param>
    /// <param name="sequence">Sequence number.</param>
    /// <returns>Reference.</returns>
    public static string GetCreditNoteReference(Order order, int sequence)
    {
        // The sequence is clamped to at least 1, so order "1042" with sequence 0 or 1 both give
        // "1042-1". The result is cut to the same limit as invoice references.
        return CommonHelper.EnsureMaximumLength($"{order.CustomOrderNumber ?? order.Id.ToString()}-{Math.Max(1, sequence)}", EConomicDefaults.MaxOtherReferenceLength);
    }

    #endregion

    /// <summary>
    /// Matches "&lt;br&gt;", "&lt;br/&gt;" and "&lt;br /&gt;" in any letter case.
    /// </summary>
    private static readonly Regex Br = new(@"<br\s*/?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches any tag from "&lt;" to the next "&gt;".
    /// </summary>
    private static readonly Regex Tags = new(@"<[^>]*>", RegexOptions.Compiled);
    /// <summary>
    /// Allows only ASCII letters, digits, hyphens and dots, with at least one character.
    /// </summary>
    private static readonly Regex ProductNumberPattern = new(@"^[A-Za-z0-9\-.]+$", RegexOptions.Compiled);

    private static int NumberOrDefault(int configured, int defaultNumber)
    {
        // Zero and negative values count as unset.
        return configured > 0 ? configured : defaultNumber;
    }

    private static string TextOrDefault(string value, string defaultValue)
    {
        // Blank values use the default; configured values are trimmed.
        return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
    }
}
