using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Logger;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>
/// Handles the e-conomic upload of orders, refunds and cancellations, and records every attempt
/// in the log and the per-order sync row.
/// </summary>
public partial class EConomicService : IEConomicService
{
    #region Constants

    /// <summary>
    /// Per-key locks shared within the process.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _locks = new();

    /// <summary>
    /// Reasons a refund document is not sent.
    /// </summary>
    protected const string DocumentSkippedPrefix = "Not sent";
    protected const string VoidedOriginalMessage = "The original invoice has already been voided in e-conomic.";
    protected const string OriginalDraftDeletedMessage = "The original draft invoice was deleted in e-conomic.";
    protected const string VoidCancelledOrdersDisabledMessage = "Voiding cancelled orders is turned off in the settings.";
    protected const string RefundsDisabledMessage = "Sending refunds is turned off in the settings.";

    #endregion

    #region Fields


    #endregion

    #region Utilities

    /// <summary>
    /// Sends one refund document: a credit note from the booked original invoice, or, for a void of an unbooked order, deletes the draft.
    /// </summary>
    /// <returns>A tuple whose Deferred flag tells the caller that the refund cannot be processed right now.</returns>
    protected virtual async Task<(bool? Outcome, bool Deferred)> SendRefundAsync(EConomicRefundSync refund,
        EConomicIntegrationSettings settings, EConomicConnection connection, UploadSource source)
    {
        var order = await _orderService.GetOrderByIdAsync(refund.OrderId);
        if (order == null)
        {
            await SkipRefundAsync(refund, null, settings, $"{DocumentSkippedPrefix}: order no longer exists");
            return (null, false);
        }

        if (connection.IsDemo)
        {
            await PostponeRefundAsync(refund, settings, GetDemoMessage(), null);
            return (null, true);
        }

        var row = await _orderSyncService.GetByOrderIdAsync(refund.OrderId);
        var orderRefunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);

        if (row != null && refund.HasCreditNote)
            return await CompleteKnownCreditNoteAsync(refund, row, order, settings, connection, orderRefunds);

        if (row == null || !row.HasDocument || row.Status != EConomicSyncStatus.Uploaded || row.InvoiceStatus == EConomicDefaults.StatusDeleted)
        {
            if (row is { Status: EConomicSyncStatus.Pending or EConomicSyncStatus.Failed })
            {
                refund.LastError = "The original order could not be exported yet.";
                refund.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(10);
                await _orderSyncService.UpdateRefundAsync(refund);
                return (null, false);
            }

            await SkipRefundAsync(refund, order, settings,
                row?.Status == EConomicSyncStatus.Voided ? VoidedOriginalMessage :
                row?.InvoiceStatus == EConomicDefaults.StatusDeleted ? OriginalDraftDeletedMessage :
                "The original order has not been uploaded to e-conomic.");
            return (null, false);
        }

        if ((refund.RefundType == EConomicRefundType.Void ? !settings.VoidCancelledOrders : !settings.SyncRefunds) &&
            source != UploadSource.Manual)
        {
            await SkipRefundAsync(refund, order, settings,
                refund.RefundType == EConomicRefundType.Void ? VoidCancelledOrdersDisabledMessage : RefundsDisabledMessage);
            return (null, false);
        }

        if (row.AgreementNumber > 0 && connection.AgreementNumber > 0 && row.AgreementNumber != connection.AgreementNumber)
        {
            await SkipRefundAsync(refund, order, settings,
                $"The original {GetDocumentName(row)} is in agreement {row.AgreementNumber}, but the current agreement is {connection.AgreementNumber}.");
            return (null, false);
        }

        if (!row.BookedInvoiceNumber.HasValue)
        {
            if (refund.RefundType == EConomicRefundType.Void)
                return await DeleteDraftAsync(refund, row, order, settings, connection);

            await SkipRefundAsync(refund, order, settings,
                $"Original draft #{row.DraftInvoiceNumber} did not book after waiting to retry.");
            return (null, false);
        }

        return await CreateCreditNoteAsync(refund, row, order, orderRefunds, settings, connection);
    }

    /// <summary>
    /// Detects a refund or cancellation in nopCommerce that has no matching refund entry yet.
    /// For a cancellation it returns a void of the invoice total unless a void or an unskipped full refund exists;
    /// otherwise it returns the refunded amount not yet covered by the non-void entries.
    /// </summary>
    protected static (EConomicRefundType refundType, decimal amount, string reason)? GetMissedRefund(Order order, EConomicOrderSync record,
        IList<EConomicRefundSync> orderRefunds, bool cancellation)
    {
        if (cancellation)
        {
            if (orderRefunds.Any(refund => refund.RefundType == EConomicRefundType.Void) ||
                orderRefunds.Any(refund => refund.RefundType == EConomicRefundType.Full && refund.Status != EConomicRefundStatus.Skipped))
                return null;

            return (EConomicRefundType.Void, record.InvoiceTotal, "The order was cancelled in nopCommerce while VoidCancelledOrders was off.");
        }

        var entries = orderRefunds.Where(refund => refund.RefundType != EConomicRefundType.Void).ToList();
        var amount = Math.Round(order.RefundedAmount - entries.Sum(refund => refund.Amount), 2, MidpointRounding.AwayFromZero);
        if (amount <= 0m)
            return null;

        var type = !entries.Any() && amount >= order.OrderTotal - 0.005m ? EConomicRefundType.Full : EConomicRefundType.Partial;
        return (type, amount,
            $"nopCommerce refunded {order.RefundedAmount:N2} in total, but e-conomic only has {amount:N2}." +
            " This usually means a custom refund override never fired while SendRefunds was off, or a payment was refunded through another route.");
    }

    /// <summary>
    /// Records a detected refund or cancellation e-conomic never handled as an Abandoned history entry for the team to reconcile.
    /// </summary>
    protected virtual async Task AddMissedRefundAsync(Order order, EConomicIntegrationSettings settings,
        EConomicRefundType refundType, decimal amount, string reason)
    {
        var now = DateTime.UtcNow;
        var refund = new EConomicRefundSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            RefundType = refundType,
            Status = EConomicRefundStatus.Abandoned,
            Amount = Math.Round(amount, 4),
            LastError = CommonHelper.EnsureMaximumLength(reason + " Review the refund, or add the matching credit note in e-conomic.", 4000)!,
            CreatedOnUtc = now,
            UpdatedOnUtc = now,
        };
        await _orderSyncService.InsertRefundAsync(refund);

        await _logService.LogAsync(settings, order.StoreId, EConomicLogType.CreditNote, EConomicLogLevel.Warning,
            $"{DescribeRefund(refund, order)}. {refund.LastError}", null, order.Id);
        await AddOrderNoteAsync(order.Id, $"{DescribeRefund(refund, order)}. {refund.LastError}", false);
    }

    #endregion
}
