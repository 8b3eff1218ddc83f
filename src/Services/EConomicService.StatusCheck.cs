/*
 * Reconciles the documents mirrored locally for one e-conomic agreement with what e-conomic
 * reports: drafts that vanished or changed total, booked invoices that may now be paid, and credit
 * notes that were booked or vanished. CheckDocumentStatusAsync makes three passes in batches, each
 * with its own cursor read from a stored setting of the form date|draft|booked|creditNote. A
 * cursor holds the id of the last record handled, and 0 means start over. A pass resets its cursor
 * to 0 when it runs out of records. It keeps the cursor when it stops at the batch limit, so the
 * next run resumes there. Any failed read returns an error before the setting is written, so the
 * next run repeats from the cursors stored last time.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>
/// Represents the orchestrator responsible to export orders and process the bookings
/// </summary>
public partial class EConomicService : IEConomicService
{
    #region Constants

    /// <summary>
    /// Each text becomes the start of the error that LogErrorAsync logs and returns, with the API
    /// error appended after a colon.
    /// </summary>
    protected const string FailedToReadTheDraftsErrorText = "The draft invoices could not be read from e-conomic";
    protected const string FailedToReadTheBookedInvoicesErrorText = "The booked invoices could not be read from e-conomic";
    protected const string FailedToReadTheCreditNoteDraftsErrorText = "The credit note drafts could not be read from e-conomic";
    protected const string FailedToReadTheBookedCreditNotesErrorText = "The booked credit notes could not be read from e-conomic";

    #endregion

    #region Utilities

    /// <summary>
    /// Reads one cursor of the stored status check: the last record identifier checked, or 0 to start over
    /// </summary>
    /// <param name="parts">The stored value split at '|': the date of the check, then the cursors</param>
    /// <param name="index">The position of the cursor</param>
    protected static int ParseCursor(string[] parts, int index)
    {
        // With parts from splitting "d|17|0|abc", index 1 gives 17, while index 2 (zero), index 3
        // (not a number) and index 4 (missing) each give 0. A negative value also gives 0.
        return parts.Length > index && int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var cursor) && cursor > 0
            ? cursor
            : 0;
    }

    /// <summary>
    /// Loads the settings of a store once per status check
    /// </summary>
    /// <param name="settingsByStore">The settings loaded so far, by store</param>
    /// <param name="storeId">Store identifier</param>
    protected virtual async Task<EConomicIntegrationSettings> GetSettingsAsync(Dictionary<int, EConomicIntegrationSettings> settingsByStore, int storeId)
    {
        // The dictionary lives for one CheckDocumentStatusAsync call, so each store's settings are
        // loaded at most once per run, and a change made during the run is not seen.
        if (!settingsByStore.TryGetValue(storeId, out var settings))
        {
            settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeId);
            settingsByStore[storeId] = settings;
        }

        return settings;
    }

    /// <summary>
    /// Logs a failed status request; the status check stops with the returned error
    /// </summary>
    /// <param name="response">The failed response</param>
    /// <param name="text">What could not be read</param>
    /// <returns>The error detail</returns>
    protected virtual async Task<string> LogErrorAsync<T>(EConomicResponse<T> response, string text)
    {
        var error = $"{text}: {response.Error}";
        // Loads settings without a store identifier, and the entry below is logged under store 0,
        // because the failure belongs to the whole agreement rather than to one store.
        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>();

        // A connection problem is logged as a warning, any other failure as an error.
        await _logService.LogAsync(settings, 0, EConomicLogType.PaymentStatus,
            response.IsConnectionProblem ? EConomicLogLevel.Warning : EConomicLogLevel.Error,
            error, response.FormatDetails());

        return error;
    }

    /// <summary>
    /// Checks whether mirrored drafts still exist on e-conomic, and detects bookings
    /// </summary>
    /// <param name="connection">The source e-conomic agreement</param>
    /// <param name="runResult">The tallies for this run</param>
    /// <returns>An error detail, or null on success</returns>
    protected virtual async Task<string> CheckDocumentStatusAsync(EConomicConnection connection, EConomicRunResult runResult)
    {
        var source = connection.AgreementNumber;
        // The key includes the agreement number, so each agreement keeps its own cursors.
        var settingKey = $"{EConomicDefaults.StatusCheckSettingPrefix}{source.ToString(CultureInfo.InvariantCulture)}";
        // When nothing is stored, splitting the empty string gives one empty part, so all three
        // cursors parse as 0.
        var lastCheck = ((await _settingService.GetSettingByKeyAsync<string>(settingKey)) ?? string.Empty).Split('|');

        // Indexes 1 to 3 are used because index 0 holds the date of the last check.
        var cursors = new[] { ParseCursor(lastCheck, 1), ParseCursor(lastCheck, 2), ParseCursor(lastCheck, 3) };
        var settingsByStore = new Dictionary<int, EConomicIntegrationSettings>();

        //drafts that have been booked
        var batch = 0;
        // The post-increment lets the loop run at most MaxStatusBatches times; if it stops at that
        // limit, cursors[0] still holds the last id handled.
        while (batch++ < EConomicDefaults.MaxStatusBatches)
        {
            var records = await _orderSyncService.GetDraftsAsync(source, cursors[0], EConomicDefaults.InFilterBatchSize);
            if (!records.Any())
            {
                cursors[0] = 0;
                break;
            }

            // One request covers the whole batch; GetDraftsAsync is relied on to return only
            // records that have a draft number.
            var invoices = await _apiClient.GetDraftInvoicesByNumbersAsync(connection,
                records.Select(record => record.DraftInvoiceNumber!.Value).ToList());
            if (!invoices.IsSuccess)
                return await LogErrorAsync(invoices, FailedToReadTheDraftsErrorText);

            // Keyed by draft number for lookup; invoices without a number are dropped, and for a
            // duplicate number the first one is kept.
            var present = (invoices.Data?.Collection ?? new List<EConomicDraftInvoice>())
                .Where(invoice => invoice.DraftInvoiceNumber.HasValue)
                .GroupBy(invoice => invoice.DraftInvoiceNumber!.Value)
                .ToDictionary(group => group.Key, group => group.First());

            // Orders are loaded in one query for the batch; a record whose order no longer exists
            // is passed on as null.
            var orders = (await _orderService.GetOrdersByIdsAsync(records.Select(record => record.OrderId).ToArray()))
                .ToDictionary(order => order.Id);

            foreach (var record in records)
            {
                var settings = await GetSettingsAsync(settingsByStore, record.StoreId);

                if (present.TryGetValue(record.DraftInvoiceNumber!.Value, out var invoice))
                {
                    // Only a reported gross amount that differs exactly from the stored total
                    // leads to a write, so an unchanged draft costs no update.
                    if (invoice.GrossAmount.HasValue && invoice.GrossAmount.Value != record.InvoiceTotal)
                    {
                        //the mirrored draft was changed on e-conomic; keep the local total in agreement with it
                        record.InvoiceTotal = invoice.GrossAmount.Value;
                        await _orderSyncService.UpdateAsync(record);
                    }
                }
                else
                {
                    //the draft no longer exists on e-conomic
                    var error = await ApplyMissingDraftAsync(record, orders.GetValueOrDefault(record.OrderId), settings,
                        connection, runResult);
                    // A non-empty error from handling a missing draft ends the whole check without
                    // storing the cursors.
                    if (!string.IsNullOrEmpty(error))
                        return error;
                }
            }

            // A short batch means the end was reached. With a batch size of 50 and 30 records
            // returned, the cursor goes back to 0 and the next run starts from the beginning.
            cursors[0] = records.Last().Id;
            if (records.Count < EConomicDefaults.InFilterBatchSize)
            {
                cursors[0] = 0;
                break;
            }
        }

        //bookings that have been paid
        batch = 0;
        while (batch++ < EConomicDefaults.MaxStatusBatches)
        {
            // Same batching for booked invoices that are still open, using the second cursor.
            var records = await _orderSyncService.GetOpenBookedAsync(source, cursors[1], EConomicDefaults.InFilterBatchSize);
            if (!records.Any())
            {
                cursors[1] = 0;
                break;
            }

            var invoices = await _apiClient.GetBookedInvoicesByNumbersAsync(connection,
                records.Select(record => record.BookedInvoiceNumber!.Value).ToList());
            if (!invoices.IsSuccess)
                return await LogErrorAsync(invoices, FailedToReadTheBookedInvoicesErrorText);

            var present = (invoices.Data?.Collection ?? new List<EConomicBookedInvoice>())
                .Where(invoice => invoice.BookedInvoiceNumber.HasValue)
                .GroupBy(invoice => invoice.BookedInvoiceNumber!.Value)
                .ToDictionary(group => group.Key, group => group.First());

            foreach (var record in records)
            {
                var settings = await GetSettingsAsync(settingsByStore, record.StoreId);

                if (present.TryGetValue(record.BookedInvoiceNumber!.Value, out var invoice))
                {
                    // The tally counts only the records that ApplyBookedStatusAsync reports as
                    // changed to paid.
                    if (await ApplyBookedStatusAsync(record, invoice, settings))
                        runResult.OrdersMarkedPaid++;
                }
                else
                {
                    var message = $"The booked invoice {record.BookedInvoiceNumber}, of Order {record.OrderId}, " +
                        $"cannot be read from agreement {source}; the export must be converted again";
                    // Comparing with the stored error means the warning is saved and logged only
                    // the first time, not on every run while the invoice stays unreadable.
                    if (!string.Equals(record.LastError, message, StringComparison.InvariantCulture))
                    {
                        record.LastError = message;
                        await _orderSyncService.UpdateAsync(record);
                        await _logService.LogAsync(settings, record.StoreId, EConomicLogType.PaymentStatus, EConomicLogLevel.Warning,
                            message, orderId: record.OrderId);
                    }
                }
            }

            cursors[1] = records.Last().Id;
            if (records.Count < EConomicDefaults.InFilterBatchSize)
            {
                cursors[1] = 0;
                break;
            }
        }

        //credit note drafts and their bookings
        batch = 0;
        while (batch++ < EConomicDefaults.MaxStatusBatches)
        {
            // The third pass handles open credit notes; a single batch can hold both unbooked
            // drafts and booked ones, and each kind is checked with its own request below.
            var refunds = await _orderSyncService.GetOpenCreditNotesAsync(source, cursors[2], EConomicDefaults.InFilterBatchSize);
            if (!refunds.Any())
            {
                cursors[2] = 0;
                break;
            }

            //credit notes that have not been booked yet
            var drafts = refunds.Where(refund => !refund.CreditNoteBookedNumber.HasValue).ToList();
            if (drafts.Any())
            {
                var invoices = await _apiClient.GetDraftInvoicesByNumbersAsync(connection,
                    drafts.Select(refund => refund.CreditNoteDraftNumber!.Value).ToList());
                if (!invoices.IsSuccess)
                    return await LogErrorAsync(invoices, FailedToReadTheCreditNoteDraftsErrorText);

                // Only the draft numbers matter here: a draft still present on e-conomic needs no
                // action.
                var presentDrafts = (invoices.Data?.Collection ?? new List<EConomicDraftInvoice>())
                    .Where(invoice => invoice.DraftInvoiceNumber.HasValue)
                    .Select(invoice => invoice.DraftInvoiceNumber!.Value)
                    .ToHashSet();

                // A missing draft may have been booked or deleted, so FindCreatedCreditNoteAsync
                // searches for a booked credit note by reference and amount.
                foreach (var refund in drafts.Where(refund => !presentDrafts.Contains(refund.CreditNoteDraftNumber!.Value)))
                {
                    var settings = await GetSettingsAsync(settingsByStore, refund.StoreId);
                    var order = await _orderService.GetOrderByIdAsync(refund.OrderId);
                    // A refund whose order no longer exists is passed over unchanged.
                    if (order is null)
                        continue;

                    //the order can be refunded several times, so each credit note has its own reference
                    var orderRefunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
                    // The booked credit note is found by its reference, so the reference is
                    // rebuilt from the order and the refund's position among the order's refunds.
                    var reference = EConomicInvoiceBuilder.GetCreditNoteReference(order, GetRefundSequence(refund, orderRefunds));
                    // The amount is searched as negative whatever its stored sign; an amount of 25
                    // or -25 both search for -25.
                    var result = await FindCreatedCreditNoteAsync(refund, connection, reference, -Math.Abs(refund.Amount));

                    //stop the run; the cursors are not stored, so the credit note is checked again on the next run
                    if (result.StopRun)
                        return result.Error;

                    // Any other lookup error skips only this refund, which is left as it was.
                    if (!string.IsNullOrEmpty(result.Error))
                        continue;

                    //neither the draft nor a booked credit note could be found
                    if (result.Booked is null)
                    {
                        // No booked match was found, so the credit note is marked Deleted and a
                        // warning is logged.
                        refund.CreditNoteStatus = "Deleted";
                        await _orderSyncService.UpdateRefundAsync(refund);

                        await _logService.LogAsync(settings, refund.StoreId, EConomicLogType.CreditNote, EConomicLogLevel.Warning,
                            $"The credit note {refund.CreditNoteDraftNumber}, of Order {order.CustomOrderNumber}, " +
                            "could not be found on e-conomic",
                            orderId: refund.OrderId);
                        continue;
                    }

                    // ApplyBookedCreditNote records the booked document on the refund; it is then
                    // saved and logged as a success.
                    ApplyBookedCreditNote(refund, result.Booked);
                    await _orderSyncService.UpdateRefundAsync(refund);

                    await _logService.LogAsync(settings, refund.StoreId, EConomicLogType.CreditNote, EConomicLogLevel.Success,
                        $"The credit note {refund.CreditNoteDraftNumber}, of Order {order.CustomOrderNumber}, " +
                        $"has been booked with number {refund.CreditNoteBookedNumber}",
                        orderId: refund.OrderId);
                }
            }

            //credit notes that have been booked
            var booked = refunds.Where(refund => refund.CreditNoteBookedNumber.HasValue).ToList();
            if (booked.Any())
            {
                // Booked credit notes are read with the same booked-invoice request that is used
                // for orders.
                var invoices = await _apiClient.GetBookedInvoicesByNumbersAsync(connection,
                    booked.Select(refund => refund.CreditNoteBookedNumber!.Value).ToList());
                if (!invoices.IsSuccess)
                    return await LogErrorAsync(invoices, FailedToReadTheBookedCreditNotesErrorText);

                var present = (invoices.Data?.Collection ?? new List<EConomicBookedInvoice>())
                    .Where(invoice => invoice.BookedInvoiceNumber.HasValue)
                    .GroupBy(invoice => invoice.BookedInvoiceNumber!.Value)
                    .ToDictionary(group => group.Key, group => group.First());

                foreach (var refund in booked)
                {
                    if (present.TryGetValue(refund.CreditNoteBookedNumber!.Value, out var invoice))
                    {
                        // The status is compared case-insensitively before and after the apply, so
                        // the refund is saved only when the status really changed.
                        var status = refund.CreditNoteStatus;
                        ApplyBookedCreditNote(refund, invoice);
                        if (!string.Equals(status, refund.CreditNoteStatus, StringComparison.InvariantCultureIgnoreCase))
                            await _orderSyncService.UpdateRefundAsync(refund);
                    }
                }
            }

            // Same cursor rule as the other passes: a short batch resets the cursor to 0.
            cursors[2] = refunds.Last().Id;
            if (refunds.Count < EConomicDefaults.InFilterBatchSize)
            {
                cursors[2] = 0;
                break;
            }
        }

        // When every pass finished, only today's Danish date is stored, and ParseCursor then reads
        // all three cursors as 0. Otherwise the date is stored with the three cursors for the next
        // run.
        await _settingService.SetSettingAsync(settingKey, cursors.All(cursor => cursor == 0)
            ? EConomicHttpClient.FormatDate(EConomicHttpClient.GetDanishToday())
            : $"{EConomicHttpClient.FormatDate(EConomicHttpClient.GetDanishToday())}|{cursors[0]}|{cursors[1]}|{cursors[2]}");
        // Null tells the caller that the check succeeded.
        return null;
    }

    #endregion
}
