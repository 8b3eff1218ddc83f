/*
 * Supplies the Danish and English wording used on eConomic documents, such as invoice notes,
 * credit notes and line descriptions, keyed by string constants. Callers pass a language code and
 * a key. Get picks the Danish or English half of the stored pair, and Format, FormatDate and
 * FormatRate also render numbers and dates by culture rules chosen through the same language test.
 * Danish is the default: an empty or missing language, and any code beginning with "da", select
 * Danish, while every other code selects English.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using static System.StringComparison;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;
using Nop.Web.Framework.Menu;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    public static class EConomicDocumentTexts
    {
        /// <summary>
        /// Each key constant holds its own name, so key text and identifier match, and an English
        /// entry can reuse the constant as its wording, as Shipping does.
        /// </summary>
        public const string Shipping = nameof(Shipping);
        public const string PaymentFee = nameof(PaymentFee);
        public const string CheckoutAttributes = nameof(CheckoutAttributes);
        public const string Discount = nameof(Discount);
        public const string OrderDiscount = nameof(OrderDiscount);
        public const string GiftCard = nameof(GiftCard);
        public const string RewardPoints = nameof(RewardPoints);
        public const string Rounding = nameof(Rounding);
        public const string Adjustment = nameof(Adjustment);
        public const string ArticleNumber = nameof(ArticleNumber);

        /// <summary>
        /// Keys for document headings, notes and introductions; several of them are composite
        /// format patterns whose placeholders are filled by Format.
        /// </summary>
        public const string Order = nameof(Order);
        public const string OrderOf = nameof(OrderOf);
        public const string CreditNoteTitle = nameof(CreditNoteTitle);
        public const string CreditNoteIntroduction = nameof(CreditNoteIntroduction);
        public const string CancellationIntroduction = nameof(CancellationIntroduction);
        public const string Refund = nameof(Refund);
        /// <summary>
        /// The InvoiceNote pattern takes an order reference and a date. The escaped apostrophe in
        /// its date format is printed literally, so under en-US the date 27 Sep 2017 renders as
        /// "Sep 27, '17".
        /// </summary>
        public const string InvoiceNote = nameof(InvoiceNote);

        /// <summary>
        /// Keys for the names of the summary products on a document.
        /// </summary>
        public const string ProductGoods = nameof(ProductGoods);
        public const string ProductGoodsNoVat = nameof(ProductGoodsNoVat);
        public const string ProductShipping = nameof(ProductShipping);
        public const string ProductPaymentFee = nameof(ProductPaymentFee);
        public const string ProductGiftCard = nameof(ProductGiftCard);
        public const string ProductRounding = nameof(ProductRounding);

        /// <summary>
        /// Keys for line texts on documents; both credit note headings take an invoice number and
        /// then an order reference.
        /// </summary>
        public const string GroupProductName = nameof(GroupProductName);
        public const string Sku = nameof(Sku);
        public const string VarianceLine = nameof(VarianceLine);
        /// <summary>
        /// DiscountShare and RefundRounding are aliases holding the same strings as OrderDiscount
        /// and Rounding, so they look up those entries and have none of their own.
        /// </summary>
        public const string DiscountShare = OrderDiscount;
        public const string RoundingLine = nameof(RoundingLine);
        public const string CorrectionLine = nameof(CorrectionLine);
        public const string DefaultNotesHeading = nameof(DefaultNotesHeading);
        public const string CreditRefund = nameof(CreditRefund);
        public const string RefundRounding = Rounding;
        public const string CreditNoteHeadingFull = nameof(CreditNoteHeadingFull);
        public const string CreditNoteHeadingPartial = nameof(CreditNoteHeadingPartial);
        public const string AttachedToOrder = nameof(AttachedToOrder);

        /// <summary>
        /// Maps each key to a (Danish, English) pair. The comparer ignores case, so "shipping" and
        /// "SHIPPING" both find the Shipping entry.
        /// </summary>
        private static readonly Dictionary<string, (string Da, string En)> _texts = new(StringComparer.InvariantCultureIgnoreCase)
        {
            [Shipping]                  = ("Forsendelse", Shipping),
            [PaymentFee]                = ("Betalingsgebyr", PaymentFee),
            [CheckoutAttributes]        = ("Tilkoblet produktvalg", "Checkout attributes"),
            [Discount]                  = ("Rabat", Discount),
            [OrderDiscount]             = ("Ordrerabat", "Order discount"),
            [GiftCard]                  = ("Gavekort nr", "Gift card no."),
            [RewardPoints]              = ("Belønningspoint", "Reward points"),
            [Rounding]                  = ("Afrunding", Rounding),
            [Adjustment]                = ("Justering", Adjustment),
            [ArticleNumber]             = ("Varenr.:", "Item no.:"),

            [Order]                     = ("Ordre", Order),
            [OrderOf]                   = ("ordren af", "of order"),
            [CreditNoteTitle]           = ("Kreditnota", "Credit note"),
            [CreditNoteIntroduction]    = ("Vi har d. {0} kreditneret følgende:", "We have credited the following on {0}:"),
            [CancellationIntroduction]  = ("\r\nVi har desværre måttet aflyse din ordre,\r\ndu vil hurtigst muligt blive kontaktet.",
                                           "\r\nUnfortunately, we have had to cancel your order,\r\nyou will be contacted as soon as possible."),
            [Refund]                    = ("Forholdet imellem os:", Refund),
            [InvoiceNote]               = ("Ordre: {0} {1:MMM dd, \\'yy}.\r\n",
                                           "Order: {0} on {1:MMM dd, \\'yy}.\r\n"),

            [ProductGoods]              = ("Varer i alt", "Total items"),
            [ProductGoodsNoVat]         = ("Varer i alt (Ekskl Moms)", "Items (ex. VAT)"),
            [ProductShipping]           = ("Forsendelse", Shipping),
            [ProductPaymentFee]         = ("Betalingsgebyr", PaymentFee),
            [ProductGiftCard]           = ("Gavekort", "Gift card"),
            [ProductRounding]           = ("Afrunding", Rounding),

            [GroupProductName]          = ("Varer, varegruppe", "Goods, product group"),
            [Sku]                       = ("Varenr.", "SKU"),
            [VarianceLine]              = ("Tillæg", "Additional charges"),
            [RoundingLine]              = ("Afrunding", Rounding),
            [CorrectionLine]            = ("Korrektion", "Correction"),
            [DefaultNotesHeading]       = ("Ordre {0} af {1}", "Order {0} of {1}"),
            [CreditRefund]              = ("Refusion", Refund),
            [CreditNoteHeadingFull]     = ("Kreditnota (annullering) af faktura {0}, ordre {1} ", "Credit note (cancellation) of invoice {0}, order {1} "),
            [CreditNoteHeadingPartial]  = ("Kreditnota af faktura {0}, ordre {1} ", "Credit note of invoice {0}, order {1} "),
            [AttachedToOrder]           = ("Faktura {0}", "Invoice {0}"),
        };

        /// <summary>
        /// Returns the Danish or English half of the key's pair. An unknown key, such as a
        /// misspelling, comes back unchanged, so the key name shows on the document instead of an
        /// exception being raised. A null key throws from the dictionary lookup.
        /// </summary>
        public static string Get(string language, string key)
        {
            if (!_texts.TryGetValue(key, out var translation))
                return key;

            return IsDanish(language) ? translation.Da : translation.En;
        }

        /// <summary>Formats an argment into a localized pattern designated by the key</summary>
        public static string Format(string language, string key, params object[] args)
            => string.Format(GetCulture(language), Get(language, key), args);

        /// <summary>Date formatting e.g. 09/27/17 or 27/09/17</summary>
        public static string FormatDate(string language, DateTime date)
            => date.ToString(IsDanish(language) ? "dd/MM/yy" : "MM/dd/yy", CultureInfo.InvariantCulture);

        /// <summary>
        /// Formats with up to two decimals and no trailing zeros in the chosen culture, then
        /// appends a percent sign: 25 gives "25%", while 12.5 gives "12,5%" in Danish and "12.5%"
        /// in English.
        /// </summary>
        public static string FormatRate(string language, decimal rate)
            => rate.ToString("0.##", GetCulture(language)) + '%';

        /// <summary>
        /// Null, "" and whitespace count as Danish, as do "da", "da-DK" and "DA"; "en-GB" or "de"
        /// fall through to English.
        /// </summary>
        public static bool IsDanish(string language)
            => string.IsNullOrWhiteSpace(language) || language.StartsWith("da", InvariantCultureIgnoreCase);

        public static CultureInfo GetCulture(string language)
        {
            // Only two culture names are ever requested. If the runtime cannot supply one, the
            // invariant culture is used so that formatting still succeeds.
            try { return CultureInfo.GetCultureInfo(IsDanish(language) ? "da-DK" : "en-US"); }
            catch { return CultureInfo.InvariantCulture; }
        }

    }

}
