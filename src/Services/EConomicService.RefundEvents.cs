/*
 * Creates refund and void records from order events and from a periodic scan, and marks orders
 * paid once their booked invoice is paid. The refund and cancellation handlers insert Pending
 * refund records; they catch their own exceptions and log them. FindMissedRefundsAsync pages
 * through a store's refunded or cancelled orders and adds what GetMissedRefund reports as missing.
 * ApplyBookedStatusAsync copies a booked invoice onto the sync record and, if it is paid, calls
 * TryMarkOrderPaidAsync. RetryMarkOrdersPaidAsync also uses that method for paid records not yet
 * marked.
 */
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
        // Nothing to search for when both refund sync and voiding are off.
        if (!settings.SyncRefunds && !settings.VoidCancelledOrders)
            return;

        //which order sets to look for: refunded (credit note)
        //and/or cancelled (void)
        var searches = new List<(List<int> orderStatusIds, List<int> paymentStatusIds)>();
        // Each search filters on one kind of status and leaves the other list null.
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
                    pageSize: EConomicDefaults.ScanPageSize);

                // Records and refunds are loaded for the whole page at once; ToDictionary throws
                // if two records share an order id.
                var orderIds = orders.Select(order => order.Id).ToArray();
                var records = (await _orderSyncService.GetByOrderIdsAsync(orderIds))
                    .ToDictionary(record => record.OrderId);

                var refunds = (await _orderSyncService.GetRefundsByOrderIdsAsync(orderIds)).ToLookup(refund => refund.OrderId);

                foreach (var order in orders)
                {
                    // Only orders with an uploaded, undeleted document can need a credit note or
                    // void.
                    if (!records.TryGetValue(order.Id, out var record) ||
                        record.Status != EConomicSyncStatus.Uploaded ||
                        !record.HasDocument ||
                        record.InvoiceStatus == EConomicDefaults.StatusDeleted)
                        continue;

                    // The cancelled-order search is the one without a payment status filter, so
                    // this flag selects void handling.
                    var cancellation = paymentStatusIds == null;

                    var missed = GetMissedRefund(order, record, refunds[order.Id].ToList(), cancellation);
                    if (missed == null)
                        continue;

                    // An order with any note from the last ten minutes is left for a later scan.
                    var recent = (await _orderService.GetOrderNotesByOrderIdAsync(order.Id)).Any(note => note.CreatedOnUtc > DateTime.UtcNow.AddMinutes(-10));
                    if (recent)
                        continue;

                    //Refunds may have changed in the meantime,
                    //so read them again here.
                    var eConomicRefunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
                    var refreshed = GetMissedRefund(order, record, eConomicRefunds, cancellation);
                    if (refreshed == null)
                        continue;

                    await AddMissedRefundAsync(order, settings, refreshed.Value.refundType, refreshed.Value.amount, refreshed.Value.reason);
                }

                // Paging stops after the last page of each search.
                if (!orders.HasNextPage)
                    break;

                pageIndex++;
            }
        }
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
            // A null order or an amount of zero or less is ignored.
            if (order == null || amount <= 0)
                return;

            var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(order.StoreId);

            if (!settings.Enabled || !settings.SyncRefunds)
                return;

            //voids don't count as earlier refunds
            var existingRefunds = (await _orderSyncService.GetRefundsByOrderIdAsync(order.Id)).Where(refund => refund.RefundType != EConomicRefundType.Void).ToList();

            // The half-cent tolerance lets rounding count as a full refund; e.g. on an order total
            // of 100.00, 99.996 is full but 99.99 is partial. Any earlier non-void refund makes it
            // partial.
            var fullRefund = existingRefunds.Count == 0 && amount >= order.OrderTotal - 0.005M;

            var now = DateTime.UtcNow;
            // The amount is rounded to four decimals and the record starts Pending.
            await _orderSyncService.InsertRefundAsync(new EConomicRefundSync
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
            // Failures are written to both the integration log and the system log and never reach
            // the caller.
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

            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
            // Only an uploaded, undeleted document is voided.
            if (record?.Status != EConomicSyncStatus.Uploaded || !record.HasDocument || record.InvoiceStatus == EConomicDefaults.StatusDeleted)
                return;

            //an active void or full refund already covers the invoice
            var existingRefunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
            // Skipped voids or full refunds do not block a new void.
            if (existingRefunds.Any(refund => refund.RefundType == EConomicRefundType.Void && refund.Status != EConomicRefundStatus.Skipped) ||
                existingRefunds.Any(refund => refund.RefundType == EConomicRefundType.Full && refund.Status != EConomicRefundStatus.Skipped))
                return;

            var now = DateTime.UtcNow;
            // The void amount is the stored invoice total, not the order total.
            await _orderSyncService.InsertRefundAsync(new EConomicRefundSync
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
        // MarkedPaidOnUtc ensures each record is handled at most once.
        if (!settings.MarkOrdersPaid || record.MarkedPaidOnUtc.HasValue)
            return false;

        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        // Only undeleted orders that are pending or authorized and that nopCommerce allows to be
        // marked paid qualify.
        if (order == null || order.Deleted ||
            order.PaymentStatus != PaymentStatus.Pending && order.PaymentStatus != PaymentStatus.Authorized ||
            !_orderProcessingService.CanMarkOrderAsPaid(order))
            return false;

        //a credit note draft exists: don't mark the order as paid
        var refunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
        // With an active credit note the record is still stamped, which stops further tries, but
        // the order stays unpaid.
        if (refunds.Any(refund => refund.Status == EConomicRefundStatus.Created && refund.HasCreditNote && !refund.DraftDeleted))
        {
            record.MarkedPaidOnUtc = DateTime.UtcNow;
            await _orderSyncService.UpdateAsync(record);

            await _logService.LogAsync(settings, record.StoreId, EConomicLogType.PaymentStatus, EConomicLogLevel.Warning, $"{string.Empty} {record.BookedInvoiceNumber} {order.CustomOrderNumber}", null, order.Id, null);

            return false;
        }

        // The order is marked paid before the record is stamped, so an exception here leaves
        // MarkedPaidOnUtc unset.
        await _orderProcessingService.MarkOrderAsPaidAsync(order);

        record.MarkedPaidOnUtc = DateTime.UtcNow;
        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(settings, record.StoreId, EConomicLogType.PaymentStatus, EConomicLogLevel.Success, $"{string.Empty} {order.CustomOrderNumber} {record.BookedInvoiceNumber}", null, order.Id, null);

        await AddOrderNoteAsync(order.Id, $"{string.Empty} {record.BookedInvoiceNumber}", false, 0);

        return true;
    }

    protected virtual async Task<int> RetryMarkOrdersPaidAsync(int storeId, EConomicIntegrationSettings settings)
    {
        if (!settings.MarkOrdersPaid)
            return 0;

        var markedPaid = 0;
        // Looks back MarkPaidRetryDays, passes MarkPaidRetryBatchSize as the batch size, and
        // returns how many orders were marked paid.
        var paidSinceUtc = DateTime.UtcNow.AddDays(-EConomicDefaults.MarkPaidRetryDays);

        foreach (var record in await _orderSyncService.GetPaidNotMarkedAsync(storeId, paidSinceUtc, EConomicDefaults.MarkPaidRetryBatchSize))
        {
            if (await TryMarkOrderPaidAsync(record, settings))
                markedPaid++;
        }

        return markedPaid;
    }

    protected virtual async Task<bool> ApplyBookedStatusAsync(EConomicOrderSync record, EConomicBookedInvoice invoice, EConomicIntegrationSettings settings)
    {
        // Captured before ApplyBookedInvoice so a change to Paid can be detected afterwards.
        var oldPaymentStatus = record.PaymentStatus;

        // Checked before applying, because afterwards the fields would match; a stored last error
        // also counts, so clearing it gets saved.
        var changed = invoice.Remainder != record.Remainder ||
            invoice.GrossAmount.HasValue && invoice.GrossAmount != record.InvoiceTotal ||
            !string.IsNullOrEmpty(record.LastError);

        ApplyBookedInvoice(record, invoice, settings);
        record.LastError = null;

        if (changed || record.PaymentStatus != oldPaymentStatus)
            await _orderSyncService.UpdateAsync(record);

        if (record.PaymentStatus == EConomicPaymentStatus.Paid && oldPaymentStatus != EConomicPaymentStatus.Paid)
            await _logService.LogAsync(settings, record.StoreId, EConomicLogType.PaymentStatus, EConomicLogLevel.Success, $"{string.Empty} {record.BookedInvoiceNumber} {record.OrderId}", null, record.OrderId, null);

        // True only when the order was actually marked paid during this call.
        return record.PaymentStatus == EConomicPaymentStatus.Paid && await TryMarkOrderPaidAsync(record, settings);
    }
}
