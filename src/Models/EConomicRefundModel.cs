/*
 * One refund row for the admin list: text for type, status and amount beside the numeric status
 * id, credit note draft and booked numbers, retry counters and timestamps, and a send flag.
 */
using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Models
{
    /// <summary>
    /// List row model para "Refunds"
    /// </summary>
    public record EConomicRefundModel : BaseNopEntityModel
    {
        public string RefundType { get; set; } = default!;
        public int StatusId { get; set; }
        public string Status { get; set; } = default!;
        /// <summary>
        /// Amount is already text, so this row does no currency formatting or rounding.
        /// </summary>
        public string Amount { get; set; } = default!;
        public int? CreditNoteDraftNumber { get; set; }
        public int? CreditNoteBookedNumber { get; set; }
        public string? CreditNoteStatus { get; set; }
        public string? CreditNoteUrl { get; set; }
        public bool DraftDeleted { get; set; }
        public bool HasPdf { get; set; }
        public int Attempts { get; set; }
        public string? LastError { get; set; }
        public DateTime? NextAttemptOn { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? CompletedOn { get; set; }

        /// <summary>
        /// Whether a Send action should be offered.
        /// </summary>
        public bool CanSend { get; set; }
    }
}
