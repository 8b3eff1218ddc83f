/*
 * Drives the per-store export of nop orders to e-conomic. A store run loads the store's settings
 * and takes a per-store lock. It then queues qualifying orders from a window of at most 30 days,
 * looks for missed refunds, and uploads due queue records. After that it checks document status
 * once per agreement, retries marking orders paid, and sends due documents and refunds, ending the
 * store's run as soon as a step reports StopRun. The shared helpers turn each upload outcome into
 * stored queue state (postponed, failed or abandoned, skipped, or draft deleted), saving the
 * record before writing the log. QueueOnEventAsync lets order events add or revive a record
 * between runs, while retries stay with the scheduler.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Logger;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>
/// Orchestrates uploads, scheduled runs, refunds, and manual operations.
/// </summary>
public partial class EConomicService
{
    #region Shared helpers

    /// <summary>
    /// Re-queues a record without spending its upload attempts, e.g. because an API limit was reached.
    /// </summary>
    protected virtual async Task<EConomicUploadResult> PostponeAsync(EConomicOrderSync record, Order order,
        EConomicIntegrationSettings settings, string error, DateTime? retryAtUtc = null)
    {
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        // Attempts is left untouched, unlike FailUploadAsync, so a throttled upload keeps its
        // remaining attempts. The retry time comes from GetPostponeUntilUtc, which is given the
        // caller's retryAtUtc and that value may be null.
        record.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);

        await _orderSyncService.UpdateAsync(record);
        await _logService.LogAsync(settings, record.StoreId,
            EConomicLogType.OrderUpload, EConomicLogLevel.Error,
            $"{error} Order {GetOrderNumber(order, record)} did not use an upload attempt and will retry at {record.NextAttemptOnUtc:u}.",
            orderId: record.OrderId);

        // StopRun makes ExportOrdersPerStoreAsync end the store's run after this record.
        // CountUploadResult does not count a StopRun failure as failed.
        return new EConomicUploadResult
        {
            Outcome = EConomicUploadResult.UploadOutcome.Failed,
            ErrorMessage = error,
            StopRun = true
        };
    }

    /// <summary>
    /// Records a failed order upload and adds an order note.
    /// </summary>
    protected virtual async Task<EConomicUploadResult> FailUploadAsync(EConomicOrderSync record, Order order,
        EConomicIntegrationSettings settings, string error, string details = null,
        EConomicLogType failedStep = EConomicLogType.OrderUpload, bool retryable = true, string sku = null)
    {
        // A null or blank error is replaced, so the log, the order note and the result never carry
        // an empty message.
        error = string.IsNullOrWhiteSpace(error) ? EConomicDefaults.UnknownErrorMessage : error;
        // Used only in the message texts: a setting of 0 or below shows as "attempt n/1" instead
        // of dividing by zero or showing a negative maximum.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);

        // RegisterFailedAttempt decides whether the record has run out of retries, and its answer
        // picks Abandoned over Failed.
        var abandoned = RegisterFailedAttempt(record, settings, error, retryable);

        record.Status = abandoned
            ? EConomicSyncStatus.Abandoned
            : EConomicSyncStatus.Failed;

        await _orderSyncService.UpdateAsync(record);
        await _logService.LogAsync(settings, record.StoreId,
            failedStep, EConomicLogLevel.Error,
            $"e-conomic upload failed for {GetOrderNumber(order, record)} (attempt {record.Attempts}/{maxAttempts}): {error}",
            details,
            record.OrderId,
            sku);

        // The note ends either with the no-more-retries sentence or with the next attempt time,
        // depending on whether the record was abandoned.
        await AddOrderNoteAsync(record.OrderId,
            $"e-conomic upload failed (attempt {record.Attempts}/{maxAttempts}): {error}{(abandoned ? " The order will not be retried again." : $" Next attempt: {record.NextAttemptOnUtc:u}.")}");

        // StopRun is not set here, so the run moves on to the next record, and CountUploadResult
        // tallies this as failed.
        return new EConomicUploadResult
        {
            Outcome = EConomicUploadResult.UploadOutcome.Failed,
            DraftInvoiceNumber = record.DraftInvoiceNumber,
            ErrorMessage = error,
            ErrorDetails = details,
            FailedStep = failedStep,
            Retryable = retryable,
            Sku = sku
        };
    }

    /// <summary>
    /// Takes an order out of the queue because it does not qualify for export (any more).
    /// </summary>
    protected virtual async Task<EConomicUploadResult> SkipRecordAsync(EConomicOrderSync record, Order order,
        EConomicIntegrationSettings settings, string reason)
    {
        record.Status = EConomicSyncStatus.Skipped;
        // The reason is kept in LastError so the skip stays visible. QueueQualifyingOrdersAsync or
        // QueueOnEventAsync set a Skipped record back to Pending once GetExportBlocker returns
        // null.
        record.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        record.NextAttemptOnUtc = null;

        await _orderSyncService.UpdateAsync(record);
        await _logService.LogAsync(settings, record.StoreId,
            EConomicLogType.OrderUpload, EConomicLogLevel.Warning,
            $"Order {GetOrderNumber(order, record)} was not uploaded to e-conomic: {reason}",
            orderId: record.OrderId);

        return new EConomicUploadResult
        {
            Outcome = EConomicUploadResult.UploadOutcome.Skipped,
            ErrorMessage = reason
        };
    }

    /// <summary>
    /// Skips an order that no longer qualifies after an upload attempt with an unknown outcome:
    /// a document that the attempt created in e-conomic is linked instead, so it is not lost.
    /// </summary>
    protected virtual async Task<EConomicUploadResult> SkipUncertainRecordAsync(EConomicOrderSync record, Order order,
        EConomicIntegrationSettings settings, EConomicConnection connection, string blocker)
    {
        // Searches e-conomic for a draft or booked invoice that an earlier uncertain attempt may
        // have created, using the order number and the stored InvoiceTotal.
        var existing = await FindCreatedInvoiceAsync(record, order, connection, order.CustomOrderNumber, record.InvoiceTotal);
        // A lookup that must stop the run, such as one hitting an API limit, postpones the record
        // without spending an attempt.
        if (existing.StopRun)
            return await PostponeAsync(record, order, settings, existing.Error, existing.RetryAtUtc);

        // If the lookup failed for another reason, the record is kept as a retryable failure
        // instead of skipped, because skipping could leave an invoice in e-conomic that no record
        // points to.
        if (!string.IsNullOrEmpty(existing.Error))
            return await FailUploadAsync(record, order, settings,
                $"Order {order.CustomOrderNumber} no longer qualifies ({blocker}), but an earlier upload may have reached e-conomic and could not be checked: {existing.Error}",
                existing.Details, EConomicLogType.OrderUpload, true);

        // A document that was found is linked instead of skipped. The blocker and any lookup
        // warning are passed along as warnings.
        if (existing.Booked != null || existing.Draft != null)
        {
            var warnings = new List<string> { $"The order no longer qualifies for export: {blocker}" };
            if (!string.IsNullOrEmpty(existing.Warning))
                warnings.Add(existing.Warning);

            return await LinkUploadedAsync(record, order, settings, connection, existing.Draft, existing.Booked,
                warnings, alreadyExisted: true);
        }

        // Nothing was found, so the uncertainty markers are cleared before the plain skip, and the
        // record is no longer treated as possibly uploaded.
        record.UncertainSinceUtc = null;
        record.IdempotencyKey = null;

        return await SkipRecordAsync(record, order, settings, blocker);
    }

    /// <summary>
    /// Records that the order's draft invoice was deleted in e-conomic without being booked. The order
    /// is not exported again by itself; a manual export creates a new invoice.
    /// </summary>
    protected virtual async Task<EConomicUploadResult> MarkDraftDeletedAsync(EConomicOrderSync record, Order order,
        EConomicIntegrationSettings settings)
    {
        //the draft of a voided order was deleted with the void; nothing is left to record
        if (record.Status == EConomicSyncStatus.Voided)
            return new EConomicUploadResult
            {
                Outcome = EConomicUploadResult.UploadOutcome.Skipped,
                ErrorMessage = record.LastError
            };

        // The same message goes to LastError, the log and the order note.
        var message = $"Draft invoice {record.DraftInvoiceNumber} of order {GetOrderNumber(order, record)} was deleted in e-conomic without being booked. Export the order again to create a new invoice.";

        // Abandoned with no next attempt, and with the draft number, total, document status,
        // idempotency key and uncertainty cleared, so the record no longer refers to the deleted
        // draft.
        record.Status = EConomicSyncStatus.Abandoned;
        record.InvoiceStatus = EConomicDefaults.StatusDeleted;
        record.DraftInvoiceNumber = null;
        record.InvoiceTotal = decimal.Zero;
        record.DocumentStatus = EConomicDocumentStatus.None;
        record.IdempotencyKey = null;
        record.UncertainSinceUtc = null;
        record.NextAttemptOnUtc = null;
        record.LastError = message;

        await _orderSyncService.UpdateAsync(record);
        await _logService.LogAsync(settings, record.StoreId,
            EConomicLogType.Booking, EConomicLogLevel.Warning, message, orderId: record.OrderId);
        await AddOrderNoteAsync(record.OrderId, message);

        return new EConomicUploadResult
        {
            Outcome = EConomicUploadResult.UploadOutcome.Skipped,
            ErrorMessage = message
        };
    }

    /// <summary>
    /// Resolves the configured export triggers into the nop statuses they correspond to.
    /// </summary>
    protected static (List<int> OrderStatusIds, List<int> PaymentStatusIds, List<int> ShippingStatusIds) GetTriggerFilters(
        EConomicIntegrationSettings settings)
    {
        // Cancelled orders are excluded under every trigger.
        var allOrderStatusIds = Enum.GetValues<OrderStatus>()
            .Where(status => status != OrderStatus.Cancelled)
            .Select(status => (int)status)
            .ToList();

        // Refunded and voided payments are excluded under every trigger.
        var allPaymentStatusIds = Enum.GetValues<PaymentStatus>()
            .Where(status => status != PaymentStatus.Refunded
                && status != PaymentStatus.Voided)
            .Select(status => (int)status)
            .ToList();

        var orderStatusIds = allOrderStatusIds;
        var paymentStatusIds = allPaymentStatusIds;
        List<int> shippingStatusIds = null;

        // Each trigger narrows only one filter; the others keep the wide lists. A null shipping
        // list means no shipping filter in nop's SearchOrdersAsync. Any other trigger, such as
        // Manual, keeps all three wide.
        switch (settings.ExportTrigger)
        {
            case ExportTrigger.OrderPaid:
                // Example: OrderPaid yields all non-cancelled order statuses, payment status Paid
                // or PartiallyRefunded, and any shipping status, so a partly refunded paid order
                // still qualifies.
                paymentStatusIds = [(int)PaymentStatus.Paid, (int)PaymentStatus.PartiallyRefunded];
                break;
            case ExportTrigger.OrderShipped:
                shippingStatusIds = [(int)ShippingStatus.Shipped, (int)ShippingStatus.Delivered];
                break;
            case ExportTrigger.OrderCompleted:
                // OrderCompleted keeps the payment filter, so a complete order with a refunded or
                // voided payment still does not qualify.
                orderStatusIds = [(int)OrderStatus.Complete];
                break;
        }

        return (orderStatusIds, paymentStatusIds, shippingStatusIds);
    }

    /// <summary>
    /// Queues every order in the store's qualifying window that has no queue entry yet.
    /// </summary>
    protected virtual async Task<(int Queued, int Existing)> QueueQualifyingOrdersAsync(Store store,
        EConomicIntegrationSettings settings, DateTime createdFromUtc, DateTime? createdToUtc,
        UploadSource source)
    {
        var (orderStatusIds, paymentStatusIds, shippingStatusIds) = GetTriggerFilters(settings);

        var queued = 0;
        var existing = 0;
        var pageIndex = 0;

        while (true)
        {
            // Pages through the orders in ScanPageSize chunks until HasNextPage is false.
            var orders = await _orderService.SearchOrdersAsync(
                storeId: store.Id,
                createdFromUtc: createdFromUtc,
                createdToUtc: createdToUtc,
                osIds: orderStatusIds,
                psIds: paymentStatusIds,
                ssIds: shippingStatusIds,
                pageIndex: pageIndex,
                pageSize: EConomicDefaults.ScanPageSize);

            // Loads the queue records of the whole page in one query. ToDictionary expects at most
            // one record per order id.
            var records = (await _orderSyncService.GetByOrderIdsAsync(
                    orders.Select(order => order.Id).ToArray()))
                .ToDictionary(record => record.OrderId);

            foreach (var order in orders)
            {
                if (!records.TryGetValue(order.Id, out var record))
                {
                    // Blocked orders without a record are simply not queued here, whereas
                    // QueueOnEventAsync stores them as Skipped. The blocker is checked as
                    // Scheduled whatever the source is.
                    if (GetExportBlocker(order, settings, UploadSource.Scheduled) != null)
                    {
                        continue;
                    }

                    await _orderSyncService.GetOrCreateAsync(order, EConomicSyncStatus.Pending, source);
                    queued++;
                    continue;
                }

                // A record that is not Skipped, or is still blocked, is left unchanged and counted
                // as existing, so failed, abandoned or uploaded records are never reset by a scan.
                if (record.Status != EConomicSyncStatus.Skipped
                    || GetExportBlocker(order, settings, UploadSource.Scheduled) != null)
                {
                    existing++;
                    continue;
                }

                // Revives the skipped record as due now. Unlike QueueOnEventAsync, it does not
                // reset Attempts.
                record.Status = EConomicSyncStatus.Pending;
                record.NextAttemptOnUtc = null;
                record.LastSource = source;

                await _orderSyncService.UpdateAsync(record);
                queued++;
            }

            if (!orders.HasNextPage)
            {
                break;
            }

            pageIndex++;
        }

        return (queued, existing);
    }

    /// <summary>
    /// Tallies a processed upload into the run result.
    /// </summary>
    protected static void CountUploadResult(EConomicRunResult runResult, EConomicUploadResult result)
    {
        switch (result.Outcome)
        {
            case EConomicUploadResult.UploadOutcome.Uploaded:
            case EConomicUploadResult.UploadOutcome.AlreadyUploaded:
                // A success outcome that still carries an error message counts as failed, not
                // succeeded.
                if (string.IsNullOrEmpty(result.ErrorMessage))
                {
                    runResult.Succeeded++;
                }
                else
                {
                    runResult.Failed++;
                }

                break;
            case EConomicUploadResult.UploadOutcome.Skipped:
                runResult.Skipped++;
                break;
            default:
                // StopRun results, such as postponements, are not counted because no attempt was
                // spent and the run ends right after.
                if (!result.StopRun)
                {
                    runResult.Failed++;
                }

                break;
        }
    }

    #endregion

    #region Scheduled and manual runs

    /// <summary>
    /// Runs the queue, documents, and refunds for one store.
    /// </summary>
    /// <param name="waitForRun">True to wait for an already running upload before giving up (manual runs).</param>
    /// <param name="checkedAgreements">Agreement numbers already checked during this operation, to avoid repeating the call per store.</param>
    protected virtual async Task ExportOrdersPerStoreAsync(Store store, EConomicRunResult runResult, bool waitForRun,
        ISet<int> checkedAgreements)
    {
        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(store.Id);
        if (!IsEnabledAndConfigured(settings))
        {
            return;
        }

        // With waitForRun false the wait is zero, so a scheduled run gives up at once and reports
        // IsBusy if another run holds the store. The lock is taken before the try, so Release in
        // finally runs only after a successful wait.
        var storeLock = GetStoreLock(store.Id);
        if (!await storeLock.WaitAsync(waitForRun ? EConomicDefaults.ManualRunWait : TimeSpan.Zero))
        {
            runResult.IsBusy = true;
            return;
        }

        try
        {
            // The window starts 30 days back, or later if ExportFromDateUtc is more recent. For
            // example, a from date 10 days ago wins over the 30-day start.
            var createdFromUtc = DateTime.UtcNow.AddDays(-30);
            if (settings.ExportFromDateUtc > createdFromUtc)
            {
                createdFromUtc = settings.ExportFromDateUtc;
            }

            // With the Manual trigger nothing is queued automatically, but records already in the
            // queue are still processed below.
            if (settings.ExportTrigger != ExportTrigger.Manual)
            {
                await QueueQualifyingOrdersAsync(store, settings, createdFromUtc, null,
                    UploadSource.Scheduled);
            }

            // Missed refunds are searched before the demo check, so this step also runs for demo
            // connections.
            await FindMissedRefundsAsync(store, settings, createdFromUtc);

            var connection = CreateConnection(settings, store.Id);
            // A demo connection stops here, after queueing, with nothing sent. The return is
            // inside the try, so the lock is still released.
            if (connection.IsDemo)
            {
                return;
            }

            var now = DateTime.UtcNow;

            foreach (var record in await _orderSyncService.GetDueAsync(store.Id, now, EConomicDefaults.QueueBatchSize))
            {
                runResult.Processed++;

                // Manual and Bulk origins are kept on repeat attempts; any other origin is
                // uploaded as Scheduled.
                var source = record.LastSource is UploadSource.Manual or UploadSource.Bulk
                    ? record.LastSource
                    : UploadSource.Scheduled;

                EConomicUploadResult result;
                try
                {
                    result = await UploadOrderAsync(record, null, settings, store, connection, source);
                }
                catch (Exception exception)
                {
                    // An exception becomes a retryable failure with the full exception text as
                    // details, so one broken record does not end the loop.
                    result = await FailUploadAsync(record, null, settings,
                        exception.Message, exception.ToString(), EConomicLogType.OrderUpload, true);
                }

                CountUploadResult(runResult, result);

                // A stop ends the whole store run, skipping the document status check, documents
                // and refunds, and records the error with the store name.
                if (result.StopRun)
                {
                    runResult.Errors.Add($"{store.Name}: {result.ErrorMessage}");
                    return;
                }
            }

            // ISet.Add returns false for a number already present, so stores sharing an agreement
            // check document status only once per operation. Agreement number 0 is skipped.
            if (connection.AgreementNumber > 0 && checkedAgreements.Add(connection.AgreementNumber))
            {
                var liveStatusError = await CheckDocumentStatusAsync(connection, runResult);
                if (!string.IsNullOrEmpty(liveStatusError))
                {
                    runResult.Errors.Add($"{store.Name}: {liveStatusError}");
                    return;
                }
            }

            runResult.OrdersMarkedPaid += await RetryMarkOrdersPaidAsync(store.Id, settings);

            // Sends at most 50 due documents per run.
            foreach (var record in await _orderSyncService.GetDueDocumentsAsync(store.Id, DateTime.UtcNow, 50))
            {
                try
                {
                    var (sent, documentStopped, documentError) = await SendDocumentAsync(record, null, settings, connection, false);

                    if (sent)
                    {
                        runResult.DocumentsSent++;
                    }

                    if (documentStopped)
                    {
                        runResult.Errors.Add($"{store.Name}: {documentError}");
                        return;
                    }
                }
                catch (Exception exception)
                {
                    // An exception is recorded as a retryable document failure and the loop
                    // continues.
                    await FailDocumentAsync(record, null, settings,
                        exception.Message, exception.ToString(), true);
                }
            }

            foreach (var refund in await _orderSyncService.GetDueRefundsAsync(store.Id, DateTime.UtcNow, 50))
            {
                try
                {
                    var (created, refundStopped) = await SendRefundAsync(refund, settings, connection,
                        UploadSource.Scheduled);

                    // created is a nullable bool: true counts as created, false as failed, and
                    // null counts as neither.
                    if (created == true)
                    {
                        runResult.RefundsCreated++;
                    }
                    else if (created == false)
                    {
                        runResult.RefundsFailed++;
                    }

                    if (refundStopped)
                    {
                        // The refund's own LastError is reported as the reason for stopping.
                        runResult.Errors.Add($"{store.Name}: {refund.LastError}");
                        return;
                    }
                }
                catch (Exception exception)
                {
                    // An exception counts as a failed refund and is recorded as retryable, and the
                    // loop continues.
                    runResult.RefundsFailed++;
                    await FailRefundAsync(refund, null, settings,
                        exception.Message, exception.ToString(), true);
                }
            }
        }
        finally
        {
            storeLock.Release();
        }
    }

    #endregion

    /// <summary>
    /// Queues an order that just reached the configured trigger state.
    /// </summary>
    protected virtual async Task QueueOnEventAsync(Order order, ExportTrigger trigger, string eventName)
    {
        if (order == null)
        {
            return;
        }

        try
        {
            var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(order.StoreId);
            // Ignores events that do not match the configured trigger, disabled or unconfigured
            // settings, and orders created before ExportFromDateUtc.
            if (settings.ExportTrigger != trigger || !IsEnabledAndConfigured(settings)
                || order.CreatedOnUtc < settings.ExportFromDateUtc)
            {
                return;
            }

            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
            if (record == null)
            {
                // An order that reached the trigger but fails an export rule is kept as skipped, with its reason.
                var blocker = GetExportBlocker(order, settings, UploadSource.Event);
                // The record is created as Pending, or as Skipped when blocked. SkipRecordAsync
                // then stores the reason and logs a warning.
                record = await _orderSyncService.GetOrCreateAsync(order,
                    blocker == null ? EConomicSyncStatus.Pending : EConomicSyncStatus.Skipped, UploadSource.Event);
                if (blocker != null)
                {
                    await SkipRecordAsync(record, order, settings, blocker);
                }

                return;
            }

            // Only revive a skipped order - retries belong to the scheduler so backoff and
            // API throttling are respected.
            if (record.Status == EConomicSyncStatus.Skipped
                && GetExportBlocker(order, settings, UploadSource.Event) == null)
            {
                record.Status = EConomicSyncStatus.Pending;
                // Unlike the scheduled revival, an event gives the revived order a fresh set of
                // attempts.
                record.Attempts = 0;
                record.NextAttemptOnUtc = null;
                record.LastSource = UploadSource.Event;

                await _orderSyncService.UpdateAsync(record);
            }
        }
        catch (Exception exception)
        {
            // The exception is logged and not rethrown, so a queueing problem does not surface
            // through the order event.
            await LogMessageAsync($"{eventName} hook could not queue order {order.Id}: {exception.Message}");
        }
    }
}
