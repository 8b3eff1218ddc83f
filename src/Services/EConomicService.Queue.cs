/*
 * Holds the queueing side of the service: full export runs, manual and bulk queueing, order event
 * hooks, and shared helpers for refund record state. An export run checks the license first, then
 * processes stores one by one, so one store's exception is recorded without stopping the others.
 * Queueing resets the order's sync record, or, when its document is already uploaded, the document
 * status and refunds instead. The refund helpers keep Attempts, LastError and NextAttemptOnUtc
 * consistent. Failures count an attempt and schedule a retry from EConomicDefaults.RetryDelays,
 * postponements reschedule without counting, and completion clears all three.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Logger;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

public partial class EConomicService : IEConomicService
{
    /// <summary>
    /// A null storeId exports every store; otherwise only the matching store runs.
    /// </summary>
    public virtual async Task<EConomicRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false)
    {
        var runResult = new EConomicRunResult();
        // A license error ends the run before any store is touched and is the run's only error.
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            await _logger.WarningAsync(licenseError);
            runResult.Errors.Add(licenseError);
            return runResult;
        }

        // One set is shared by every per-store call in this run.
        var checkedAgreements = new HashSet<int>();

        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            if (storeId.HasValue && store.Id != storeId.Value)
                continue;

            // Caught per store so the remaining stores still export; the failure goes to the run
            // result, the system log and the store's integration log.
            try
            {
                await ExportOrdersPerStoreAsync(store, runResult, waitForRun, checkedAgreements);
            }
            catch (Exception exception)
            {
                runResult.Errors.Add($"{store.Name}: {exception.Message}");
                await _logger.ErrorAsync($"e-conomic integration export failed for store {store.Id} ({store.Name}).", exception);
                // The store's settings are loaded here because the integration log call needs
                // them.
                var failedStoreSettings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(store.Id);
                await _logService.LogAsync(failedStoreSettings, store.Id, EConomicLogType.Connection,
                    EConomicLogLevel.Error, $"Export failed for store {store.Name}: {exception.Message}", exception.ToString());
            }
        }

        return runResult;
    }

    /// <summary>
    /// Ids that are duplicates or not positive are dropped first. Every distinct id not queued
    /// counts as skipped, including ids with no order; e.g. ids {5, 5, 0, 9} leave two ids, and if
    /// only 9 queues the result is (1, 1).
    /// </summary>
    public virtual async Task<(int Added, int Skipped)> QueueOrdersAsync(IList<int> orderIds, UploadSource source)
    {
        var ids = (orderIds ?? new List<int>()).Where(id => id > 0).Distinct().ToArray();
        if (!ids.Any())
            return (0, 0);

        var queued = 0;
        // Caches settings so each store's settings load once per call.
        var settingsByStore = new Dictionary<int, EConomicIntegrationSettings>();

        foreach (var order in await _orderService.GetOrdersByIdsAsync(ids))
        {
            if (!settingsByStore.TryGetValue(order.StoreId, out var settings))
            {
                settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(order.StoreId);
                settingsByStore[order.StoreId] = settings;
            }

            if (!IsEnabledAndConfigured(settings))
                continue;

            var sync = await _orderSyncService.GetByOrderIdAsync(order.Id);

            // An uploaded order with a document is not re-exported; only its document status and
            // its refunds can be reset.
            if (sync?.Status == EConomicSyncStatus.Uploaded && sync.HasDocument)
            {
                // Document booked, but its document status may be Failed/Abandoned.
                // Reset it so it is retried.
                var requeued = false;

                if (sync.DocumentStatus is EConomicDocumentStatus.Failed or EConomicDocumentStatus.Abandoned)
                {
                    sync.DocumentStatus = EConomicDocumentStatus.Pending;
                    sync.Attempts = 0;
                    sync.NextAttemptOnUtc = null;
                    sync.LastSource = source;
                    await _orderSyncService.UpdateAsync(sync);
                    requeued = true;
                }

                // The document is booked, so failed, abandoned and skipped refunds may be retried.
                foreach (var refund in await _orderSyncService.GetRefundsByOrderIdAsync(order.Id))
                {
                    if (refund.Status is EConomicRefundStatus.Failed or EConomicRefundStatus.Abandoned or
                        EConomicRefundStatus.Skipped)
                    {
                        refund.Status = EConomicRefundStatus.Pending;
                        refund.Attempts = 0;
                        refund.NextAttemptOnUtc = null;
                        await _orderSyncService.UpdateRefundAsync(refund);
                        requeued = true;
                    }
                }

                // The order counts as added only if something was reset; otherwise it falls into
                // the skipped count.
                if (requeued)
                    queued++;

                continue;
            }

            // A voided order that has a document is left alone.
            if (sync?.Status == EConomicSyncStatus.Voided && sync.HasDocument)
                continue;

            // Never re-queue an order that fails its export rules.
            if (GetExportBlocker(order, settings, source) != null)
                continue;

            // A record is created only for orders that pass the export rules; an existing record
            // is reused.
            sync ??= await _orderSyncService.GetOrCreateAsync(order, EConomicSyncStatus.Pending, source);

            // Abandoned and skipped records restart their attempt budget, while a failed record
            // keeps its count.
            if (sync.Status == EConomicSyncStatus.Abandoned || sync.Status == EConomicSyncStatus.Skipped)
                sync.Attempts = 0;

            sync.Status = EConomicSyncStatus.Pending;
            sync.NextAttemptOnUtc = null;
            sync.LastSource = source;
            await _orderSyncService.UpdateAsync(sync);
            queued++;
        }

        // Skipped is the distinct id count minus the number queued.
        return (queued, ids.Length - queued);
    }

    /// <summary>
    /// A storeId that is null, zero or negative covers all stores. Stores that are disabled or not
    /// configured are skipped, and the per-store counts are summed.
    /// </summary>
    public virtual async Task<(int Added, int Skipped)> QueueMissingOrdersAsync(int? storeId, DateTime createdFromUtc, DateTime createdToUtc)
    {
        var queued = 0;
        var existing = 0;

        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            if (storeId.HasValue && storeId.Value > 0 && store.Id != storeId.Value)
                continue;

            var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(store.Id);
            if (!IsEnabledAndConfigured(settings))
                continue;

            var result = await QueueQualifyingOrdersAsync(store, settings, createdFromUtc, createdToUtc, UploadSource.Bulk);
            queued += result.Queued;
            existing += result.Existing;
        }

        return (queued, existing);
    }

    /// <summary>
    /// Each order event hook forwards to QueueOnEventAsync with its trigger and a label.
    /// </summary>
    public virtual Task HandleOrderPlacedAsync(Order order)
    {
        return QueueOnEventAsync(order, ExportTrigger.OrderPlaced, "Order placed webhook");
    }

    public virtual Task HandleOrderPaidAsync(Order order)
    {
        return QueueOnEventAsync(order, ExportTrigger.OrderPaid, "Order paid webhook");
    }

    public virtual Task HandleOrderShippedAsync(Order order)
    {
        return QueueOnEventAsync(order, ExportTrigger.OrderShipped, "Order shipped webhook");
    }

    public virtual Task HandleOrderCompletedAsync(Order order)
    {
        return QueueOnEventAsync(order, ExportTrigger.OrderCompleted, "Order completed webhook");
    }

    #region Refund export

    /// <summary>
    /// Counts a failed attempt and schedules the next retry; returns true when the error
    /// is not retryable or the attempt budget is exhausted.
    /// </summary>
    protected static bool RegisterFailedAttempt(EConomicRefundSync refund, EConomicIntegrationSettings settings, string error, bool retryable)
    {
        // A setting of zero or less still allows one attempt.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        refund.Attempts++;
        refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        // A non-retryable error gives up at once, however many attempts remain.
        if (!retryable || refund.Attempts >= maxAttempts)
        {
            refund.NextAttemptOnUtc = null;
            return true;
        }

        // Attempts is already incremented, so the delay index is the attempt number less one,
        // capped at the last entry; e.g. with three delays, attempt 1 uses the first and attempt 5
        // the third.
        var delays = EConomicDefaults.RetryDelays;
        refund.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(refund.Attempts, delays.Length) - 1]);
        return false;
    }

    protected static string DescribeRefund(EConomicRefundSync refund, Order order)
    {
        // Falls back to the internal order id when the order is null.
        var orderNumber = order?.CustomOrderNumber ?? $"#{refund.OrderId}";
        return refund.RefundType == EConomicRefundType.Void
            ? $"Order void ({orderNumber})"
            : $"Refund {refund.Amount:0.00} ({orderNumber})";
    }

    protected static string GetCreditNoteName(EConomicRefundSync refund)
    {
        // Prefers the booked number, then the draft number, then a bare label.
        return refund.CreditNoteBookedNumber.HasValue
            ? $"credit note {refund.CreditNoteBookedNumber}"
            : refund.CreditNoteDraftNumber.HasValue
                ? $"credit note draft {refund.CreditNoteDraftNumber}"
                : "credit note";
    }

    /// <summary>
    /// 1-based position of this refund among the order's refund records.
    /// </summary>
    protected static int GetRefundSequence(EConomicRefundSync refund, IList<EConomicRefundSync> orderRefunds)
    {
        // Position follows the list's order; a refund missing from the list gets 1 rather than 0.
        return Math.Max(1, orderRefunds.Select(item => item.Id).ToList().IndexOf(refund.Id) + 1);
    }

    /// <summary>
    /// Attempts is left as it is; RequeueSkippedRefundsAsync and QueueOrdersAsync reset it when
    /// they reopen the refund.
    /// </summary>
    protected virtual async Task SkipRefundAsync(EConomicRefundSync refund, Order order, EConomicIntegrationSettings settings, string reason)
    {
        refund.Status = EConomicRefundStatus.Skipped;
        refund.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        refund.NextAttemptOnUtc = null;
        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, EConomicLogType.CreditNote, EConomicLogLevel.Warning,
            $"{DescribeRefund(refund, order)} skipped: {reason}", null, refund.OrderId);
    }

    protected virtual async Task FailRefundAsync(EConomicRefundSync refund, Order order, EConomicIntegrationSettings settings, string error, string details, bool retryable)
    {
        // A blank error is replaced so logs and notes always state a reason.
        if (string.IsNullOrWhiteSpace(error))
            error = "Credit note export failed.";

        // Computed only for the messages; RegisterFailedAttempt applies the same floor of one.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var abandoned = RegisterFailedAttempt(refund, settings, error, retryable);

        // Abandoned when the budget is used up or the error is not retryable; otherwise Failed
        // with a next attempt time.
        refund.Status = abandoned ? EConomicRefundStatus.Abandoned : EConomicRefundStatus.Failed;
        await _orderSyncService.UpdateRefundAsync(refund);

        var description = DescribeRefund(refund, order);
        await _logService.LogAsync(settings, refund.StoreId, EConomicLogType.CreditNote, EConomicLogLevel.Error,
            $"{description} failed (attempt {refund.Attempts}/{maxAttempts}): {error}", details, refund.OrderId);

        await AddOrderNoteAsync(refund.OrderId,
            $"{description} failed (attempt {refund.Attempts}/{maxAttempts}): {error}" +
            (abandoned ? " Retry is disabled." : $" Next attempt at {refund.NextAttemptOnUtc:yyyy-MM-dd HH:mm:ss} UTC."), false);
    }

    /// <summary>
    /// Puts a void/credit-note back in the queue until <paramref name="retryAtUtc"/> without
    /// counting an attempt.
    /// </summary>
    protected virtual async Task PostponeRefundAsync(EConomicRefundSync refund, EConomicIntegrationSettings settings, string error, DateTime? retryAtUtc)
    {
        // Unlike FailRefundAsync, Status and Attempts are not touched, so postponing never uses up
        // the retry budget.
        refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        // The retry time comes from GetPostponeUntilUtc, given the suggested time, which may be
        // null.
        refund.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);
        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, EConomicLogType.CreditNote, EConomicLogLevel.Error,
            $"Refund export postponed: {error} Rechecking at {refund.NextAttemptOnUtc:yyyy-MM-dd HH:mm:ss} UTC.", null, refund.OrderId);
    }

    protected virtual async Task CompleteRefundAsync(EConomicRefundSync refund, EConomicIntegrationSettings settings,
        string message, string details, string warning = null, EConomicLogLevel? level = null)
    {
        // Completion resets all retry state and keeps an earlier completion time if one was
        // already set.
        refund.Status = EConomicRefundStatus.Created;
        refund.Attempts = 0;
        // A warning is kept as LastError and raises the log level to Warning unless the caller
        // passes a level.
        refund.LastError = string.IsNullOrEmpty(warning) ? null : CommonHelper.EnsureMaximumLength(warning, 4000);
        refund.NextAttemptOnUtc = null;
        refund.UncertainSinceUtc = null;
        refund.CompletedOnUtc ??= DateTime.UtcNow;
        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, EConomicLogType.CreditNote,
            level ?? (string.IsNullOrEmpty(warning) ? EConomicLogLevel.Success : EConomicLogLevel.Warning),
            message + (string.IsNullOrEmpty(warning) ? string.Empty : $" {warning}"), details, refund.OrderId);

        await AddOrderNoteAsync(refund.OrderId,
            message + (string.IsNullOrEmpty(warning) ? string.Empty : $" {warning}"), false);
    }

    /// <summary>
    /// Re-opens the order's skipped credit notes that have not reached e-conomic.
    /// </summary>
    protected virtual async Task RequeueSkippedRefundsAsync(int orderId)
    {
        foreach (var refund in await _orderSyncService.GetRefundsByOrderIdAsync(orderId))
        {
            // Refunds that already have a credit note, or whose draft was deleted, stay skipped.
            if (refund.Status != EConomicRefundStatus.Skipped || refund.HasCreditNote || refund.DraftDeleted)
                continue;

            refund.Status = EConomicRefundStatus.Pending;
            refund.Attempts = 0;
            refund.NextAttemptOnUtc = null;
            await _orderSyncService.UpdateRefundAsync(refund);
        }
    }

    #endregion
}
