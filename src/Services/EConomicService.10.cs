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
    #region Utilities

    /// <summary>
    /// Checks whether mirrored drafts still exist on e-conomic, and detects bookings
    /// </summary>
    /// <param name="connection">The source e-conomic agreement</param>
    /// <param name="runResult">The tallies for this run</param>
    /// <returns>An error detail, or null on success</returns>
    protected virtual async Task<string> CheckDocumentStatusAsync(EConomicConnection connection, EConomicRunResult runResult)
    {
        var source = connection.AgreementNumber;
        var settingKey = $"{EConomicPluginDefaults.LastStatusCheckKey}{source.ToString(CultureInfo.InvariantCulture)}";
        var lastCheck = ((await _settingService.GetSettingByKeyAsync<string>(settingKey)) ?? string.Empty).Split('|');

        var cursors = new[] { ParseCursor(lastCheck, 1), ParseCursor(lastCheck, 2), ParseCursor(lastCheck, 3) };
        var settingsByStore = new Dictionary<int, EConomicIntegrationSettings>();

        //drafts that have been booked
        var batch = 0;
        while (batch++ < 20)
        {
            var records = await _syncRecordService.GetDraftsAsync(source, cursors[0], 200);
            if (!records.Any())
            {
                cursors[0] = 0;
                break;
            }

            var invoices = await _apiClient.GetDraftInvoicesByNumbersAsync(connection,
                records.Select(record => record.DraftInvoiceNumber!.Value).ToList());
            if (!invoices.IsSuccess)
                return await LogErrorAsync(invoices, FailedToReadTheDraftsErrorText);

            var present = (invoices.Data?.Collection ?? new List<EConomicDraftInvoice>())
                .Where(invoice => invoice.DraftInvoiceNumber.HasValue)
                .GroupBy(invoice => invoice.DraftInvoiceNumber!.Value)
                .ToDictionary(group => group.Key, group => group.First());

            var orders = (await _orderService.GetOrdersByIdsAsync(records.Select(record => record.OrderId).ToArray()))
                .ToDictionary(order => order.Id);

            foreach (var record in records)
            {
                var settings = await GetSettingsAsync(settingsByStore, record.StoreId);

                if (present.TryGetValue(record.DraftInvoiceNumber!.Value, out var invoice))
                {
                    if (invoice.GrossAmount.HasValue && invoice.GrossAmount.Value != record.InvoiceTotal)
                    {
                        //the mirrored draft was changed on e-conomic; keep the local total in agreement with it
                        record.InvoiceTotal = invoice.GrossAmount.Value;
                        await _syncRecordService.UpdateAsync(record);
                    }
                }
                else
                {
                    //the draft no longer exists on e-conomic
                    var error = await ApplyMissingDraftAsync(record, orders.GetValueOrDefault(record.OrderId), settings,
                        connection, runResult);
                    if (!string.IsNullOrEmpty(error))
                        return error;
                }
            }

            cursors[0] = records.Last().Id;
            if (records.Count < 200)
            {
                cursors[0] = 0;
                break;
            }
        }

        //bookings that have been paid
        batch = 0;
        while (batch++ < 20)
        {
            var records = await _syncRecordService.GetOpenBookedAsync(source, cursors[1], 200);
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
                    if (await ApplyBookedStatusAsync(record, invoice, settings))
                        runResult.OrdersMarkedPaid++;
                }
                else
                {
                    var message = $"The booked invoice {record.BookedInvoiceNumber}, of Order {record.OrderId}, " +
                        $"cannot be read from agreement {source}; the export must be converted again";
                    if (!string.Equals(record.LastError, message, StringComparison.InvariantCulture))
                    {
                        record.LastError = message;
                        await _syncRecordService.UpdateAsync(record);
                        await _logService.LogAsync(settings, record.StoreId, EConomicLogType.PaymentStatus, EConomicLogLevel.Warning,
                            message, orderId: record.OrderId);
                    }
                }
            }

            cursors[1] = records.Last().Id;
            if (records.Count < 200)
            {
                cursors[1] = 0;
                break;
            }
        }

        //credit note drafts and their bookings
        batch = 0;
        while (batch++ < 20)
        {
            var refunds = await _syncRecordService.GetOpenCreditNotesAsync(source, cursors[2], 200);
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

                var presentDrafts = (invoices.Data?.Collection ?? new List<EConomicDraftInvoice>())
                    .Where(invoice => invoice.DraftInvoiceNumber.HasValue)
                    .Select(invoice => invoice.DraftInvoiceNumber!.Value)
                    .ToHashSet();

                foreach (var refund in drafts.Where(refund => !presentDrafts.Contains(refund.CreditNoteDraftNumber!.Value)))
                {
                    var settings = await GetSettingsAsync(settingsByStore, refund.StoreId);
                    var order = await _orderService.GetOrderByIdAsync(refund.OrderId);
                    if (order is null)
                        continue;

                    //the order can be refunded several times, so each credit note has its own reference
                    var orderRefunds = await _syncRecordService.GetRefundsByOrderIdAsync(order.Id);
                    var reference = EConomicInvoiceBuilder.GetCreditNoteReference(order, GetRefundSequence(refund, orderRefunds));
                    var result = await FindCreatedCreditNoteAsync(refund, connection, reference, -Math.Abs(refund.Amount));

                    //stop the run; the cursors are not stored, so the credit note is checked again on the next run
                    if (result.StopRun)
                        return result.Error;

                    if (!string.IsNullOrEmpty(result.Error))
                        continue;

                    //neither the draft nor a booked credit note could be found
                    if (result.Booked is null)
                    {
                        refund.CreditNoteStatus = "Deleted";
                        await _syncRecordService.UpdateRefundAsync(refund);

                        await _logService.LogAsync(settings, refund.StoreId, EConomicLogType.Export, EConomicLogLevel.Warning,
                            $"The credit note {refund.CreditNoteDraftNumber}, of Order {order.CustomOrderNumber}, " +
                            "could not be found on e-conomic",
                            orderId: refund.OrderId);
                        continue;
                    }

                    ApplyBookedCreditNote(refund, result.Booked);
                    await _syncRecordService.UpdateRefundAsync(refund);

                    await _logService.LogAsync(settings, refund.StoreId, EConomicLogType.Export, EConomicLogLevel.Information,
                        $"The credit note {refund.CreditNoteDraftNumber}, of Order {order.CustomOrderNumber}, " +
                        $"has been booked with number {refund.CreditNoteBookedNumber}",
                        orderId: refund.OrderId);
                }
            }

            //credit notes that have been booked
            var booked = refunds.Where(refund => refund.CreditNoteBookedNumber.HasValue).ToList();
            if (booked.Any())
            {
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
                        var status = refund.CreditNoteStatus;
                        ApplyBookedCreditNote(refund, invoice);
                        if (!string.Equals(status, refund.CreditNoteStatus, StringComparison.InvariantCultureIgnoreCase))
                            await _syncRecordService.UpdateRefundAsync(refund);
                    }
                }
            }

            cursors[2] = refunds.Last().Id;
            if (refunds.Count < 200)
            {
                cursors[2] = 0;
                break;
            }
        }

        await _settingService.SetSettingAsync(settingKey, cursors.All(cursor => cursor == 0)
            ? EConomicHttpClient.FormatDate(EConomicHttpClient.GetDanishToday())
            : $"{EConomicHttpClient.FormatDate(EConomicHttpClient.GetDanishToday())}|{cursors[0]}|{cursors[1]}|{cursors[2]}");
        return null;
    }

    #endregion
}
