/*
 * Holds one order's working results in a mutable draft, the account's reference lists in a second
 * object, and a third type for products that may need creating. The draft's collections start
 * empty and have only getters, so code fills them in place and never finds them null. Each product
 * candidate carries its own invoice lines. A failure is recorded on the draft through its error
 * text, failed step and retry flag.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

public class EConomicInvoiceDraft
{
    public EConomicDraftInvoice Invoice { get; set; }

    /// <summary>
    /// Getter-only and pre-filled with an empty list, so callers add candidates to it rather than
    /// replacing it.
    /// </summary>
    public System.Collections.Generic.IList<EConomicProductCandidate> ProductCandidates { get; } = new System.Collections.Generic.List<EConomicProductCandidate>();

    public System.Collections.Generic.IList<EConomicProductCandidate> GroupProducts { get; } = new System.Collections.Generic.List<EConomicProductCandidate>();

    public EConomicInvoiceLine RoundingLine { get; set; }
    public decimal ExpectedTotal { get; set; }
    public int VatZoneNumber { get; set; }
    public VatZoneKind VatZoneKind { get; set; }
    public string OtherReference { get; set; }
    public string Language { get; set; }
    public string CustomerEmail { get; set; }
    public EConomicCustomer NewCustomer { get; set; }
    /// <summary>
    /// Warnings and Error are independent, so one draft can carry both.
    /// </summary>
    public System.Collections.Generic.IList<string> Warnings { get; } = new System.Collections.Generic.List<string>();
    public string Error { get; set; }
    /// <summary>
    /// With these defaults, a draft whose Error is set without touching FailedStep or Retryable
    /// reports an order-upload failure that is marked retryable.
    /// </summary>
    public EConomicLogType FailedStep { get; set; } = EConomicLogType.OrderUpload;
    public bool Retryable { get; set; } = true;
    public string Sku { get; set; }
}

public class EConomicProductCandidate
{
    public string ProductNumber { get; set; }
    public string FallbackProductNumber { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public int ProductGroupNumber { get; set; }
    public int UnitNumber { get; set; }
    /// <summary>
    /// Nullable, so a candidate with no price stays distinct from one priced at zero.
    /// </summary>
    public decimal? SalesPrice { get; set; }
    public string BarCode { get; set; }
    /// <summary>
    /// Each candidate gets its own list when it is created and cannot swap it, so lines stay tied
    /// to that candidate.
    /// </summary>
    public System.Collections.Generic.IList<EConomicInvoiceLine> Lines { get; } = new System.Collections.Generic.List<EConomicInvoiceLine>();
}

public class EConomicAgreementLists
{
    /// <summary>
    /// Unlike the draft's lists, these have setters, so a whole list can be replaced. Each one
    /// starts empty, so a list that is never filled reads as having no entries.
    /// </summary>
    public System.Collections.Generic.IList<EConomicVatZone> VatZones { get; set; } = new System.Collections.Generic.List<EConomicVatZone>();
    public System.Collections.Generic.IList<EConomicLayout> Layouts { get; set; } = new System.Collections.Generic.List<EConomicLayout>();
    public System.Collections.Generic.IList<EConomicPaymentTerms> PaymentTerms { get; set; } = new System.Collections.Generic.List<EConomicPaymentTerms>();
    public int DefaultPaymentTermsNumber { get; set; }
    public System.Collections.Generic.IList<EConomicUnit> Units { get; set; } = new System.Collections.Generic.List<EConomicUnit>();
    public System.Collections.Generic.IList<EConomicProductGroup> ProductGroups { get; set; } = new System.Collections.Generic.List<EConomicProductGroup>();
    public System.Collections.Generic.IList<EConomicCustomerGroup> CustomerGroups { get; set; } = new System.Collections.Generic.List<EConomicCustomerGroup>();
    public string BaseCurrency { get; set; }
    /// <summary>
    /// Getter-only, so errors are appended to the one list created with the object.
    /// </summary>
    public System.Collections.Generic.IList<string> Errors { get; } = new System.Collections.Generic.List<string>();
}
