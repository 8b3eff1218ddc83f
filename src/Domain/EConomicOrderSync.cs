/*
 * Records how one shop order stands in e-conomic: its sync, payment and document states, the
 * invoice numbers and amounts, retry bookkeeping and timestamps. Each enum property casts over the
 * integer id before it, so setting either side changes the same stored value.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Domain;

/// <summary>
/// The export state of one shop order in e-conomic.
/// </summary>
public class EConomicOrderSync : BaseEntity
{
    public int OrderId { get; set; }
    public int StoreId { get; set; }

    public int StatusId { get; set; }
    public EConomicSyncStatus Status { get => (EConomicSyncStatus)StatusId; set => StatusId = (int)value; }

    public int PaymentStatusId { get; set; }
    public EConomicPaymentStatus PaymentStatus { get => (EConomicPaymentStatus)PaymentStatusId; set => PaymentStatusId = (int)value; }

    public int DocumentStatusId { get; set; }
    public EConomicDocumentStatus DocumentStatus { get => (EConomicDocumentStatus)DocumentStatusId; set => DocumentStatusId = (int)value; }

    public int LastSourceId { get; set; }
    public UploadSource LastSource { get => (UploadSource)LastSourceId; set => LastSourceId = (int)value; }

    public int AgreementNumber { get; set; }
    /// <summary>
    /// The model factory formats amounts with EConomicCurrency and falls back to CurrencyCode when
    /// it is null.
    /// </summary>
    public string EConomicCurrency { get; set; }
    public string CurrencyCode { get; set; }
    public int? CustomerNumber { get; set; }
    public int VatZoneNumber { get; set; }
    /// <summary>
    /// HasDocument is derived from these two numbers. The model factory shows the invoice total
    /// only when HasDocument is true, and offers a final PDF only when a booked number exists.
    /// </summary>
    public int? DraftInvoiceNumber { get; set; }
    public int? BookedInvoiceNumber { get; set; }
    public string InvoiceStatus { get; set; }
    public decimal InvoiceTotal { get; set; }
    public decimal? Remainder { get; set; }
    public decimal BookedAmount { get; set; }
    public decimal BookedVatAmount { get; set; }

    public int Attempts { get; set; }
    public string LastError { get; set; }
    public DateTime? NextAttemptOnUtc { get; set; }
    public DateTime? UncertainSinceUtc { get; set; }
    public string IdempotencyKey { get; set; }

    public DateTime? UploadedOnUtc { get; set; }
    public DateTime? BookedOnUtc { get; set; }
    public DateTime? PaidOnUtc { get; set; }
    public DateTime? MarkedPaidOnUtc { get; set; }
    public DateTime? DocumentSentOnUtc { get; set; }
    public int OrderNoteId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>Whether e-conomic holds a draft or booked invoice for the order.</summary>
    public bool HasDocument => DraftInvoiceNumber.HasValue || BookedInvoiceNumber.HasValue;
}
