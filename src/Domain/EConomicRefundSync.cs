/*
 * Tracks one refund of an order, the credit note raised for it, and its retry bookkeeping.
 * RefundType and Status cast over their integer ids, so setting either side changes the same
 * value.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Domain;

/// <summary>
/// One refund of a shop order and the e-conomic credit note made for it.
/// </summary>
public class EConomicRefundSync : BaseEntity
{
    public int OrderId { get; set; }
    public int StoreId { get; set; }

    public int RefundTypeId { get; set; }
    public EConomicRefundType RefundType { get => (EConomicRefundType)RefundTypeId; set => RefundTypeId = (int)value; }

    public int StatusId { get; set; }
    public EConomicRefundStatus Status { get => (EConomicRefundStatus)StatusId; set => StatusId = (int)value; }

    public decimal Amount { get; set; }
    public decimal RefundedAmount { get; set; }
    public int AgreementNumber { get; set; }
    public string OriginalAgreementNumber { get; set; }
    public int? CreditNoteDraftNumber { get; set; }
    public int? CreditNoteBookedNumber { get; set; }
    public string CreditNoteStatus { get; set; }
    /// <summary>
    /// The model factory treats a draft credit note as gone when this flag is set or
    /// CreditNoteStatus equals the deleted status, and then neither links it nor offers its PDF.
    /// </summary>
    public bool DraftDeleted { get; set; }

    public int Attempts { get; set; }
    public string LastError { get; set; }
    public DateTime? NextAttemptOnUtc { get; set; }
    public DateTime? UncertainSinceUtc { get; set; }
    public string IdempotencyKey { get; set; }

    public DateTime? CompletedOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>Whether e-conomic holds a draft or booked credit note for the refund.</summary>
    public bool HasCreditNote => CreditNoteDraftNumber.HasValue || CreditNoteBookedNumber.HasValue;
}
