/*
 * Runs a user-triggered export of one order to e-conomic. It checks the order, the store's
 * settings, demo mode and the license, then takes a per-store semaphore and reloads the order
 * under it. While holding the semaphore, it gets or creates the order's sync record, resets a
 * draft whose upload never finished, and returns early for documents already uploaded or voided.
 * Otherwise it hands the record to UploadOrderAsync and releases the semaphore in finally.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Gdpr;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

public partial class EConomicService : IEConomicService
{
    /// <summary>
    /// The user's "Send" / "Send again" action from the order page. Creates the document (or picks up
    /// an existing record and retries it) and pushes it to e-conomic now.
    /// </summary>
    public async Task<(EConomicOrderSync Record, EConomicUploadResult Result)> ExportOrderManuallyAsync(int orderId)
    {
        // A missing or deleted order returns a null record with an error result, before any
        // settings or lock work.
        var order = await _orderService.GetOrderByIdAsync(orderId);
        if (order is null || order.Deleted)
            return (null, ErrorResult($"Order {orderId} was not found."));

        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(order.StoreId);
        if (!IsEnabledAndConfigured(settings))
            return (null, ErrorResult("The e-conomic integration isn't configured for this store."));
        if (settings.UseDemoAgreement)
            return (null, ErrorResult(GetDemoMessage()));

        // All these checks run before the lock is taken, so a failing check never waits on it.
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (null, ErrorResult(licenseError));

        var storeLock = GetStoreLock(order.StoreId);
        // Waits at most ManualRunWait; on timeout it returns an error instead of blocking.
        if (!await storeLock.WaitAsync(EConomicDefaults.ManualRunWait))
            return (null, ErrorResult("Another e-conomic run is in progress; try again in a moment."));

        try
        {
            // The order may have been deleted or changed while waiting for the lock, so it is read
            // again.
            order = await _orderService.GetOrderByIdAsync(orderId); // re-check under the lock
            if (order is null || order.Deleted)
                return (null, ErrorResult($"Order {orderId} was not found."));

            var record = await _orderSyncService.GetOrCreateAsync(order, EConomicSyncStatus.Pending, UploadSource.Manual);

            // A draft that was never booked and whose upload did not finish: clear the stale reservation and key and start over.
            if (record.InvoiceStatus == EConomicDefaults.StatusDraft
                && !record.BookedInvoiceNumber.HasValue
                && record.Status != EConomicSyncStatus.Voided && record.Status != EConomicSyncStatus.Uploaded)
            {
                // The reset is saved before the upload below, so it persists even if that upload
                // fails.
                record.DraftInvoiceNumber = null;
                record.InvoiceStatus = null;
                record.InvoiceTotal = decimal.Zero;
                record.IdempotencyKey = null;
                record.UncertainSinceUtc = null;
                record.LastError = null;
                record.Status = EConomicSyncStatus.Pending;
                await _orderSyncService.UpdateAsync(record);
            }

            // Already uploaded: return the existing result.
            if (record.Status == EConomicSyncStatus.Uploaded && record.HasDocument)
                return (record, GetExistingResult(record));

            // A voided document with content is not re-sent; only the error message is returned.
            if (record.Status == EConomicSyncStatus.Voided && record.HasDocument)
                return (record, ErrorResult($"{GetDocumentName(record)} {order.CustomOrderNumber} was already sent and has been voided. " + "Use \"Book as invoice\" to book a corrected invoice."));

            // Only Abandoned and Skipped records get their attempt count cleared; other statuses
            // keep theirs.
            if (record.Status == EConomicSyncStatus.Abandoned || record.Status == EConomicSyncStatus.Skipped)
                record.Attempts = 0;

            // Any remaining status, such as Uploaded without a document, is forced back to Pending
            // before uploading.
            record.Status = EConomicSyncStatus.Pending;
            var result = await UploadOrderAsync(record, order, settings, null, null, UploadSource.Manual);

            return (record, result);
        }
        finally
        {
            // Reached only after WaitAsync succeeded, since every earlier return comes before the
            // try.
            storeLock.Release();
        }
    }
}
