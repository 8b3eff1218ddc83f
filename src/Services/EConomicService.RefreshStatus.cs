/*
 * Refreshes one order's e-conomic invoice on demand and returns the sync record with a message.
 * The message is empty when nothing can be checked, null on success, or else an error text. A
 * booked invoice is read again and applied, and a draft has its total updated. A draft e-conomic
 * no longer finds goes to ApplyMissingDraftAsync to see whether it was booked or deleted. An
 * agreement mismatch with the store's current connection stops the refresh before any API call.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Data;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

public partial class EConomicService : IEConomicService
{
	public async Task<(EConomicOrderSync Record, string Message)> RefreshStatusManuallyAsync(int orderId)
    {
        var row = await _orderSyncService.GetByOrderIdAsync(orderId);
        // Without a record or document there is nothing in e-conomic to refresh.
        if (row == null || !row.HasDocument)
            return (row, "");

        var sett = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(row.StoreId);
        if (!IsConnected(sett))
            return (row, "");

        var conn = CreateConnection(sett, row.StoreId);
        // Compared only when both agreement numbers are positive.
        if (row.AgreementNumber > 0 && conn.AgreementNumber > 0 &&
            row.AgreementNumber != conn.AgreementNumber)
            return (row, $"Agreement mismatch (order wants {row.AgreementNumber}, re-adding {conn.AgreementNumber}).");

        if (row.BookedInvoiceNumber.HasValue)
        {
            var book = await _apiClient.GetBookedInvoiceAsync(conn, row.BookedInvoiceNumber.Value);
            if (!book.IsSuccess || book.Data == null)
                return (row, book.Error ?? "Re-adding failed.");

            await ApplyBookedStatusAsync(row, book.Data, sett);
            return (row, null);
        }

        // A draft already recorded as deleted is not looked up again.
        if (row.InvoiceStatus == EConomicDefaults.StatusDeleted)
            return (row, "Invoice already voided.");

        var res = await _apiClient.GetDraftInvoiceAsync(conn, row.DraftInvoiceNumber!.Value);
        if (res.IsSuccess && res.Data != null)
        {
            // A missing gross amount keeps the stored total.
            row.InvoiceTotal = res.Data.GrossAmount ?? row.InvoiceTotal;
            await _orderSyncService.UpdateAsync(row);
            return (row, null);
        }

        // Only a not-found answer leads to the missing-draft handling; other failures are returned
        // as they are.
        if (!res.IsNotFound)
            return (row, res.Error ?? "Re-adding failed.");

        var order = await _orderService.GetOrderByIdAsync(row.OrderId);
        // A new run result is passed and then discarded, so an order marked paid here is not
        // counted anywhere.
        var error = await ApplyMissingDraftAsync(row, order, sett, conn, new EConomicRunResult());
        return (row, error);
    }
}
