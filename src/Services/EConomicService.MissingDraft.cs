/*
 * Handles a sync record whose draft invoice e-conomic no longer finds. It searches for an invoice
 * booked from that draft. If none matches, the draft is recorded as deleted; otherwise the booked
 * invoice is adopted. Adopting it stores the booked data, logs, adds an order note and reopens
 * skipped refunds, then runs cancellation and mark-paid handling. It returns an error only when
 * the lookup says the run must stop; every other path returns null.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
	public partial class EConomicService : IEConomicService
	{
		private async Task<string> ApplyMissingDraftAsync(EConomicOrderSync @record, Order order, EConomicIntegrationSettings settings, EConomicConnection connection, EConomicRunResult runResult)
		{
			// The search uses the order's custom number and the stored invoice total; order may be
			// null, so the number may be null too.
			var lookup = await FindCreatedInvoiceAsync(@record, order, connection, order?.CustomOrderNumber, @record.InvoiceTotal);
			if (lookup.StopRun)
				return lookup.Error;

			// An error that does not stop the run is only logged as a warning, and the record is
			// left unchanged.
			if (!string.IsNullOrEmpty(lookup.Error))
			{
				await _logService.LogAsync(settings, @record.StoreId, EConomicLogType.Booking, EConomicLogLevel.Warning,
					$"eConomic faktura {@record.DraftInvoiceNumber} for ordre {@record.OrderId}.\n{lookup.Error}",
					lookup.Details, @record.OrderId, null);
				return null;
			}

			// No booked invoice matched, so the draft is treated as deleted rather than booked.
			if (lookup.Booked == null)
			{
				await MarkDraftDeletedAsync(@record, order, settings);
				return null;
			}

			// Captured first so the messages name the draft even if ApplyBookedInvoice changes the
			// record.
			var draftInvoiceNumber = @record.DraftInvoiceNumber;
			ApplyBookedInvoice(@record, lookup.Booked, settings);
			// A lookup warning becomes the record's last error; with no warning the error is
			// cleared.
			@record.LastError = lookup.Warning;
			await _orderSyncService.UpdateAsync(@record);

			await _logService.LogAsync(settings, @record.StoreId, EConomicLogType.Booking, EConomicLogLevel.Success,
				$"eConomic faktura {draftInvoiceNumber}, ordre {GetOrderNumber(order, @record)} bogført som definitiv faktura {@record.BookedInvoiceNumber}."
				+ (string.IsNullOrEmpty(lookup.Warning) ? string.Empty : " " + lookup.Warning),
				null, @record.OrderId, null);

			await AddOrderNoteAsync(@record.OrderId, $"eConomic faktura {draftInvoiceNumber} bogført som definitiv faktura {@record.BookedInvoiceNumber}.", false, 0);

			// With the invoice now booked, skipped refunds are set back to Pending.
			await RequeueSkippedRefundsAsync(@record.OrderId);

			if (order != null && order.OrderStatus == OrderStatus.Cancelled)
				await HandleOrderCancelledAsync(order);

			if (@record.PaymentStatus == EConomicPaymentStatus.Paid && await TryMarkOrderPaidAsync(@record, settings))
				runResult.OrdersMarkedPaid++;

			return null;
		}
	}
}
