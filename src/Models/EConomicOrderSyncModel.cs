/*
 * Holds one order's synchronisation state with e-conomic for the admin pages as settable
 * properties, and has no logic beyond creating an empty refunds list in the constructor. Several
 * subjects appear twice: once as a numeric id with no display label, and once as a text field that
 * has a label. Boolean flags and counts travel alongside the data so that a view can decide which
 * actions and links to show without further lookups.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Models;

/// <summary>
/// Represents a e-conomic order sync queue model
/// </summary>
public record EConomicOrderSyncModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// This is separate from the Id inherited from BaseNopEntityModel, so the row's own key and the
    /// order's key can differ.
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// NopResourceDisplayName takes a locale resource key rather than literal text, so each label
    /// needs a matching resource entry; properties without it fall back to their plain names.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.OrderId")]
    public string CustomOrderNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// StatusId has no label, unlike its text partner Status; nothing in this record keeps the two
    /// in step.
    /// </summary>
    public int StatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.Status")]
    public string Status { get; set; }

    public int PaymentStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.PaymentStatus")]
    public string PaymentStatus { get; set; }

    public int DocumentStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.DocumentStatus")]
    public string DocumentStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.DraftNumber")]
    public int? DraftInvoiceNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.InvoiceNumber")]
    public int? BookedInvoiceNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.InvoiceStatus")]
    public string InvoiceStatus { get; set; }

    /// <summary>
    /// Totals and the remainder are plain strings, so no arithmetic or numeric comparison can be
    /// done on them here.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.InvoiceTotal")]
    public string InvoiceTotal { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.Remainder")]
    public string Remainder { get; set; }

    /// <summary>
    /// The number is an int, not nullable, so an unset value reads as 0.
    /// </summary>
    public int VatZoneNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.VatZone")]
    public string VatZone { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.Customer")]
    public int? CustomerNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.LastSource")]
    public string LastSource { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.Attempts")]
    public int Attempts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.LastError")]
    public string LastError { get; set; }

    /// <summary>
    /// The nullable timestamps stay null until the matching step has a time, so a view can show
    /// blanks.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.NextAttemptOn")]
    public DateTime? NextAttemptOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.UploadedOn")]
    public DateTime? UploadedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.BookedOn")]
    public DateTime? BookedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.PaidOn")]
    public DateTime? PaidOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.MarkedPaidOn")]
    public DateTime? MarkedPaidOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.DocumentSentOn")]
    public DateTime? DocumentSentOn { get; set; }

    /// <summary>
    /// UpdatedOn is not nullable, so if it is never assigned it holds DateTime.MinValue rather than
    /// null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.UpdatedOn")]
    public DateTime UpdatedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.Refunds")]
    public string RefundsSummary { get; set; }

    /// <summary>
    /// These URLs carry no display attribute and no validation.
    /// </summary>
    public string OpenInEConomicUrl { get; set; }

    public string CustomerUrl { get; set; }

    /// <summary>
    /// Nothing in this record ties these flags to the status fields; each must be set on its own.
    /// </summary>
    public bool HasDocument { get; set; }

    public bool CanExport { get; set; }

    public bool IsEnabled { get; set; }

    public bool CanEdit { get; set; }

    public bool CanViewLog { get; set; }

    public bool HasPdf { get; set; }

    public bool HasDraftPdf { get; set; }

    /// <summary>
    /// LogCount is a separate integer from CanViewLog, so the two can disagree.
    /// </summary>
    public int LogCount { get; set; }

    /// <summary>
    /// RefundsSummary above is a separate string and is not computed from this list.
    /// </summary>
    public IList<EConomicRefundModel> Refunds { get; set; }

    #endregion

    #region Ctor

    public EConomicOrderSyncModel()
    {
        // With an empty list here, callers can add to or loop over Refunds without a null check,
        // unless the setter later assigns null.
        Refunds = new List<EConomicRefundModel>();
    }

    #endregion
}
