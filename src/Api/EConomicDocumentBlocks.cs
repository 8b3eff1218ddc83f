/*
 * Plain data classes for the blocks of an accounting-service sales document: recipient, delivery,
 * notes, references and lines, plus the body for booking a draft and the reply to a delete. The
 * classes only carry values and hold no logic. Links to other records, such as contacts,
 * employees, products, units and drafts, are small wrapper objects that carry only a number. A
 * block therefore points at an existing record instead of copying its fields.
 */
namespace MelveVo.Plugin.Misc.EConomicIntegration.Api
{
    /// <summary>Order recipient (customer) block.</summary>
    public class EConomicRecipient
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Zip { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Ean { get; set; }
        public string PublicEntryNumber { get; set; }
        public string MobilePhone { get; set; }
        /// <summary>
        /// The contact is named by its number inside a wrapper, not by text, so the recipient
        /// points at a contact record rather than holding a name.
        /// </summary>
        public EConomicContactReference Attention { get; set; }
        public EConomicVatZoneReference VatZone { get; set; }
        public string NemHandelType { get; set; }
    }

    /// <summary>Reference to a contact by number.</summary>
    public class EConomicContactReference
    {
        public int CustomerContactNumber { get; set; }
    }

    /// <summary>Order delivery block.</summary>
    public class EConomicDelivery
    {
        public string Address { get; set; }
        public string Zip { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string DeliveryTerms { get; set; }
        /// <summary>
        /// The date is held as text, not DateTime, so whoever fills it decides the format.
        /// </summary>
        public string DeliveryDate { get; set; }
    }

    /// <summary>Order notes (text lines printed on the document).</summary>
    public class EConomicNotes
    {
        public string Heading { get; set; }
        public string TextLine1 { get; set; }
        public string TextLine2 { get; set; }
    }

    /// <summary>Order references (other reference, customer contact, sales person).</summary>
    public class EConomicReferences
    {
        public string Other { get; set; }
        public EConomicContactReference CustomerContact { get; set; }
        public EConomicEmployeeReference SalesPerson { get; set; }
    }

    public class EConomicEmployeeReference
    {
        public int EmployeeNumber { get; set; }
    }

    /// <summary>PDF link (download URL of a document).</summary>
    public class EConomicPdfLink
    {
        public string Download { get; set; }
    }

    /// <summary>Order line.</summary>
    public class EConomicInvoiceLine
    {
        /// <summary>
        /// The numbering, quantity and price fields are nullable, so a line can leave any of them
        /// unset instead of carrying zero.
        /// </summary>
        public int? LineNumber { get; set; }
        public int? SortKey { get; set; }
        public string Description { get; set; }
        public decimal? Quantity { get; set; }
        public decimal? UnitNetPrice { get; set; }
        public decimal? UnitCostPrice { get; set; }
        public decimal? DiscountPercentage { get; set; }
        public EConomicUnitReference Unit { get; set; }
        public EConomicProductReference Product { get; set; }

        /// <summary>Total line amount excl. VAT.</summary>
        public decimal? TotalNetAmount { get; set; }

        /// <summary>VAT percent of the line.</summary>
        public decimal? VatRate { get; set; }

        /// <summary>VAT amount of the line.</summary>
        public decimal? VatAmount { get; set; }
    }

    /// <summary>Request body for booking a draft.</summary>
    public class EConomicBookRequest
    {
        public EConomicDraftReference DraftInvoice { get; set; }
        /// <summary>
        /// Nullable, so a request can leave the booked number unchosen.
        /// </summary>
        public int? BookWithNumber { get; set; }
        public string SendBy { get; set; }
    }

    public class EConomicDraftReference
    {
        /// <summary>
        /// Not nullable, so a reference built without setting this holds 0.
        /// </summary>
        public int DraftInvoiceNumber { get; set; }
    }

    public class EConomicDeleteResult
    {
        public string Message { get; set; }

        /// <summary>
        /// Nullable, so a reply that has no count stays distinct from one that deleted none.
        /// </summary>
        public int? DeletedCount { get; set; }
    }
}
