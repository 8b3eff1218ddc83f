using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

public partial class EConomicService : IEConomicService
{
    /// <summary>
    /// Supplements the webhook with a periodic search for refunded or cancelled
    /// orders whose uploaded invoice has no matching refund or void yet.
    /// </summary>
    protected virtual async Task FindMissedRefundsAsync(Store store, EConomicIntegrationSettings settings,
        DateTime createdFromUtc)
    {
        if (!settings.SyncRefunds && !settings.VoidCancelledOrders)
            return;

        //which order sets to look for: refunded (credit note)
        //and/or cancelled (void)
        var searches = new List<(List<int> orderStatusIds, List<int> paymentStatusIds)>();
        if (settings.SyncRefunds)
            searches.Add((null, [(int)PaymentStatus.PartiallyRefunded, (int)PaymentStatus.Refunded]));

        if (settings.VoidCancelledOrders)
            searches.Add(([(int)OrderStatus.Cancelled], null));

        foreach (var (orderStatusIds, paymentStatusIds) in searches)
        {
            var pageIndex = 0;
            while (true)
            {
                var orders = await _orderService.SearchOrdersAsync(
                    storeId: store.Id,
                    createdFromUtc: createdFromUtc,
                    osIds: orderStatusIds,
                    psIds: paymentStatusIds,
                    pageIndex: pageIndex,
                    pageSize: 200);

                var orderIds = orders.Select(order => order.Id).ToArray();
                var records = (await _eConomicOrderSyncService.GetByOrderIdsAsync(orderIds))
                    .ToDictionary(record => record.OrderId);

                var refunds = (await _eConomicOrderSyncService.GetRefundsByOrderIdsAsync(orderIds)).ToLookup(refund => refund.OrderId);

                foreach (var order in orders)
                {
                    if (!records.TryGetValue(order.Id, out var record) ||
                        record.Status != EConomicSyncStatus.Uploaded ||
                        !record.HasDocument ||
                        record.InvoiceStatus == EConomicBookedInvoiceStatus.Deleted)
                        continue;

                    var cancellation = paymentStatusIds == null;

                    var missed = GetMissedRefund(order, record, refunds[order.Id].ToList(), cancellation);
                    if (missed == null)
                        continue;

                    var recent = (await _orderService.GetOrderNotesByOrderIdAsync(order.Id)).Any(note => note.CreatedOnUtc > DateTime.UtcNow.AddMinutes(-10));
                    if (recent)
                        continue;

                    //Refunds may have changed in the meantime,
                    //so read them again here.
                    var eConomicRefunds = await _eConomicOrderSyncService.GetRefundsByOrderIdAsync(order.Id);
                    var refreshed = GetMissedRefund(order, record, eConomicRefunds, cancellation);
                    if (refreshed == null)
                        continue;

                    await AddMissedRefundAsync(order, settings, refreshed.Value.refundType, refreshed.Value.amount, refreshed.Value.reason);
                }

                if (!orders.HasNextPage)
                    break;

                pageIndex++;
            }
        }
    }

    /// <summary>
    /// Queues a refund or a void for sending to e-conomic, bypassing the
    /// automatic detection and the settings gates. Use for legacy orders
    /// that have been removed from e-conomic: the draft is recreated from
    /// the stored invoice data instead of being adopted from e-conomic.
    /// </summary>
    public virtual async Task<(EConomicRefundSync record, string error)> SendRefundManuallyAsync(int refundId)
    {
        var refund = await _eConomicOrderSyncService.GetRefundByIdAsync(refundId) ?? throw new NopException(string.Empty); //ID not found

        var order = await _orderService.GetOrderByIdAsync(refund.OrderId) ?? throw new NopException(string.Empty); //order has been deleted

        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(refund.StoreId);

        var syncRecord = await _eConomicOrderSyncService.GetByOrderIdAsync(order.Id) ?? throw new NopException(string.Empty); //order has no e-conomic record

        var gate = EConomicOrderService.GetRefundOrderGate(settings, order, syncRecord);

        if (gate is not (EConomicEligibilityResult.Eligible or EConomicEligibilityResult.EligibleForFallback))
            return (null, gate.ToString());

        if (refund.Status is EConomicRefundStatus.Uploaded or EConomicRefundStatus.QueuedForSend)
            return (null, $"{string.Empty} {refund.Status}"); //already handled (concurrency guard)

        //Back at the very start: the webhook, the order-update hook and
        //the next run may all pick it up again.
        refund.Status = EConomicRefundStatus.Pending;
        refund.LastError = null;
        refund.UpdatedOnUtc = DateTime.UtcNow;

        await _eConomicOrderSyncService.UpdateRefundAsync(refund);

        await _eConomicLogService.LogAsync(settings, refund.StoreId, EConomicLogType.Warning, EConomicLogLevel.Information, $"{string.Empty} {refund.RefundType} {order.CustomOrderNumber}", null, order.Id, refund.Id);

        var eConomicOrderService = new EConomicOrderService(_addressService, _eConomicOrderSyncService, _eConomicLogService, _orderService);

        try
        {
            var connection = new EConomicConnection(settings);

            var runResult = new EConomicRunResult();

            if (EConomicOrderSyncService.HasBookedInvoiceData(refund) &&
                refund.RefundType == EConomicRefundType.Full &&
                string.IsNullOrEmpty(refund.BookedCreditNoteNumber))
            {
                var remoteCreditNote = await ApplyMissingDraftAsync(syncRecord, order, settings, connection, runResult) ??
                    throw new NopException(string.Empty); //e-conomic refused to recreate the credit note draft

                eConomicOrderService.ApplyBookedCreditNote(refund, remoteCreditNote);

                if (settings.MarkOrdersPaid && refund.Status == EConomicRefundStatus.Uploaded && order.OrderStatus == OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Refunded &&
                    (await _orderService.GetOrderNotesByOrderIdAsync(order.Id)).Any(note => note.Note.Contains(refund.BookedCreditNoteNumber.ToString(), StringComparison.Ordinal)))
                    refund.OrderNoteAdded = true; //already noted, avoid a duplicate note
            }
            else if (EConomicOrderSyncService.HasBookedInvoiceData(refund) &&
                refund.RefundType == EConomicRefundType.Void &&
                string.IsNullOrEmpty(refund.BookedVoidInvoiceNumber))
            {
                var invoice = eConomicOrderService.BuildInvoice(order, syncRecord.InvoiceNumber,
                    eConomicOrderService.GetOrderRemark(order, settings, order.VatNumber), settings, null) with
                {
                    IsVattable = syncRecord.InvoiceNetAmount != 0
                };

                runResult.TryConsume(EConomicRunAction.DraftCreated);

                var remoteVoid = await connection.RecreateInvoiceAsync(invoice) ?? throw new NopException(string.Empty); //e-conomic refused to recreate the void invoice draft

                eConomicOrderService.ApplyBookedVoid(refund, remoteVoid);

                if (order.PaymentStatus == PaymentStatus.Pending && order.OrderStatus != OrderStatus.Cancelled)
                {
                    await _orderProcessingService.CancelOrderAsync(order, true);

                    if (order.PaymentStatus == PaymentStatus.Refunded && order.OrderStatus == OrderStatus.Cancelled)
                        refund.OrderNoteAdded = true; //already noted, avoid a duplicate note
                }
            }
            else if (refund.Status != EConomicRefundStatus.Pending ||
                refund.RefundType == EConomicRefundType.Void &&
                (!string.IsNullOrEmpty(refund.BookedCreditNoteNumber) || refund.ExternalCreditNoteId != null) ||
                refund.RefundType == EConomicRefundType.Full &&
                (!string.IsNullOrEmpty(refund.BookedVoidInvoiceNumber) || refund.ExternalVoidInvoiceId != null))
            {
                return (null, string.Empty); //no draft data left, the record was reset above: next sync will treat it as new
            }
        }
        catch (Exception exception)
        {
            await _eConomicLogService.LogAsync(settings, refund.StoreId, EConomicLogType.Api, EConomicLogLevel.Error, $"{string.Empty} {order.CustomOrderNumber}: {exception.Message}", exception.ToString(), order.Id, refund.Id);
        }

        refund.Status = refund.ExternalCreditNoteDate != null || refund.ExternalVoidInvoiceDate != null ? EConomicRefundStatus.Draft :
            !string.IsNullOrEmpty(refund.BookedCreditNoteNumber) || !string.IsNullOrEmpty(refund.BookedVoidInvoiceNumber) ||
            refund.ExternalCreditNoteId != null || refund.ExternalVoidInvoiceId != null ? EConomicRefundStatus.Uploaded : EConomicRefundStatus.Failed;

        refund.UpdatedOnUtc = DateTime.UtcNow;

        await _eConomicOrderSyncService.UpdateRefundAsync(refund);

        if (settings.MarkOrdersPaid && refund.Status is EConomicRefundStatus.Uploaded or EConomicRefundStatus.Draft && refund.OrderNoteAdded && !syncRecord.PaymentSettled)
            await TryMarkOrderPaidAsync(syncRecord, settings);

        return (refund, refund.Status == EConomicRefundStatus.Failed ? refund.LastError ?? string.Empty : null); //successful send
    }

    /// <summary>
    /// Queues a refund record when an order is refunded. Only a refund that
    /// covers the order total (less a small tolerance) and follows no earlier
    /// non-void refund is treated as a full refund; anything else is partial.
    /// </summary>
    public virtual async Task HandleOrderRefundedAsync(Order order, decimal amount)
    {
        try
        {
            if (order == null || amount <= 0)
                return;

            var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(order.StoreId);

            if (!settings.Enabled || !settings.SyncRefunds)
                return;

            //voids don't count as earlier refunds
            var existingRefunds = (await _eConomicOrderSyncService.GetRefundsByOrderIdAsync(order.Id)).Where(refund => refund.RefundType != EConomicRefundType.Void).ToList();

            var fullRefund = existingRefunds.Count == 0 && amount >= order.OrderTotal - 0.005M;

            var now = DateTime.UtcNow;
            await _eConomicOrderSyncService.InsertRefundAsync(new EConomicRefundSync
            {
                OrderId = order.Id,
                StoreId = order.StoreId,
                RefundType = fullRefund ? EConomicRefundType.Full : EConomicRefundType.Partial,
                Status = EConomicRefundStatus.Pending,
                Amount = Math.Round(amount, 4),
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            });
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"Failed to queue refund for order #{order?.Id}, refunded amount {amount}: {exception.Message}");

            await _logger.ErrorAsync($"EConomicService.HandleOrderRefundedAsync failed, amount {amount:0.00} ({order?.CustomOrderNumber})", exception);
        }
    }

    public virtual async Task HandleOrderCancelledAsync(Order order)
    {
        try
        {
            if (order == null)
                return;

            var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(order.StoreId);

            if (!settings.Enabled || !settings.VoidCancelledOrders)
                return;

            var record = await _eConomicOrderSyncService.GetByOrderIdAsync(order.Id);
            if (record?.Status != EConomicSyncStatus.Uploaded || !record.HasDocument || record.InvoiceStatus == EConomicBookedInvoiceStatus.Deleted)
                return;

            //an active void or full refund already covers the invoice
            var existingRefunds = await _eConomicOrderSyncService.GetRefundsByOrderIdAsync(order.Id);
            if (existingRefunds.Any(refund => refund.RefundType == EConomicRefundType.Void && refund.Status != EConomicRefundStatus.Skipped) ||
                existingRefunds.Any(refund => refund.RefundType == EConomicRefundType.Full && refund.Status != EConomicRefundStatus.Skipped))
                return;

            var now = DateTime.UtcNow;
            await _eConomicOrderSyncService.InsertRefundAsync(new EConomicRefundSync
            {
                OrderId = order.Id,
                StoreId = order.StoreId,
                RefundType = EConomicRefundType.Void,
                Status = EConomicRefundStatus.Pending,
                Amount = Math.Round(record.InvoiceTotal, 4),
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            });
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"Failed to queue void refund for cancelled order #{order?.Id}: {exception.Message}");

            await _logger.ErrorAsync($"EConomicService.HandleOrderCancelledAsync failed ({order?.CustomOrderNumber})", exception);
        }
    }

    protected virtual async Task<bool> TryMarkOrderPaidAsync(EConomicOrderSync record, EConomicIntegrationSettings settings)
    {
        if (!settings.MarkOrdersPaid || record.MarkedPaidOnUtc.HasValue)
            return false;

        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        if (order == null || order.Deleted ||
            order.PaymentStatus != PaymentStatus.Pending && order.PaymentStatus != PaymentStatus.Authorized ||
            !_orderProcessingService.CanMarkOrderAsPaid(order))
            return false;

        //a credit note draft exists: don't mark the order as paid
        var refunds = await _eConomicOrderSyncService.GetRefundsByOrderIdAsync(order.Id);
        if (refunds.Any(refund => refund.Status == EConomicRefundStatus.Created && refund.HasCreditNote && !refund.DraftDeleted))
        {
            record.MarkedPaidOnUtc = DateTime.UtcNow;
            await _eConomicOrderSyncService.UpdateAsync(record);

            await _eConomicLogService.LogAsync(settings, record.StoreId, EConomicLogType.Payment, EConomicLogLevel.Warning, $"{string.Empty} {record.BookedInvoiceNumber} {order.CustomOrderNumber}", null, order.Id, null);

            return false;
        }

        await _orderProcessingService.MarkOrderAsPaidAsync(order);

        record.MarkedPaidOnUtc = DateTime.UtcNow;
        await _eConomicOrderSyncService.UpdateAsync(record);

        await _eConomicLogService.LogAsync(settings, record.StoreId, EConomicLogType.Payment, EConomicLogLevel.Information, $"{string.Empty} {order.CustomOrderNumber} {record.BookedInvoiceNumber}", null, order.Id, null);

        await AddOrderNoteAsync(order.Id, $"{string.Empty} {record.BookedInvoiceNumber}", false, 0);

        return true;
    }

    protected virtual async Task<int> RetryMarkOrdersPaidAsync(int storeId, EConomicIntegrationSettings settings)
    {
        if (!settings.MarkOrdersPaid)
            return 0;

        var markedPaid = 0;
        var paidSinceUtc = DateTime.UtcNow.AddDays(-7);

        foreach (var record in await _eConomicOrderSyncService.GetPaidNotMarkedAsync(storeId, paidSinceUtc, 20))
        {
            if (await TryMarkOrderPaidAsync(record, settings))
                markedPaid++;
        }

        return markedPaid;
    }

    protected virtual async Task<bool> ApplyBookedStatusAsync(EConomicOrderSync record, EConomicBookedInvoice invoice, EConomicIntegrationSettings settings)
    {
        var oldPaymentStatus = record.PaymentStatus;

        var changed = invoice.Remainder != record.Remainder ||
            invoice.GrossAmount.HasValue && invoice.GrossAmount != record.InvoiceTotal ||
            !string.IsNullOrEmpty(record.LastError);

        ApplyBookedInvoice(record, invoice, settings);
        record.LastError = null;

        if (changed || record.PaymentStatus != oldPaymentStatus)
            await _eConomicOrderSyncService.UpdateAsync(record);

        if (record.PaymentStatus == EConomicPaymentStatus.Paid && oldPaymentStatus != EConomicPaymentStatus.Paid)
            await _eConomicLogService.LogAsync(settings, record.StoreId, EConomicLogType.Payment, EConomicLogLevel.Information, $"{string.Empty} {record.BookedInvoiceNumber} {record.OrderId}", null, record.OrderId, null);

        return record.PaymentStatus == EConomicPaymentStatus.Paid && await TryMarkOrderPaidAsync(record, settings);
    }
}
