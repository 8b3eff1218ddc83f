/*
 * Moves one refund that has a credit note draft towards completion and returns (done, abortRun).
 * done is true when completed, false when failed, and null with abortRun set when the refund was
 * postponed and the run must stop. When booking is off or already done, the refund is only
 * finished. Otherwise the draft is booked under an idempotency key, and success, a missing draft,
 * connection problems and other errors are handled in that order. Each API response is appended to
 * details, so the final log carries the whole exchange.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    public partial class EConomicService : IEConomicService
    {
        private async Task<(bool? done, bool abortRun)> ProcessRefundAsync(
            EConomicRefundSync refund, Order order, EConomicIntegrationSettings settings,
            EConomicOrderSync record, List<string> details, string warning,
            EConomicConnection connection, string reference)
        {
            var refundLabel = DescribeRefund(refund, order);

            // Booking is turned off or the credit note is already booked – only finish the refund
            if (!settings.BookCreditNotes || refund.CreditNoteBookedNumber is not null)
            {
                await FinishRefundAsync(refund, record, settings);
                await CompleteRefundAsync(refund, settings, $"{refundLabel} {GetCreditNoteName(refund)} {refund.Amount}{(refund.CreditNoteBookedNumber is not null ? " (booked)" : string.Empty)} processed", string.Join(Environment.NewLine + Environment.NewLine, details), warning);
                return (true, false);
            }
            else
            {
                // Marked uncertain and saved before the API call, so an interrupted request leaves
                // a record that the booking outcome is unknown.
                refund.UncertainSinceUtc = DateTime.UtcNow;
                await _orderSyncService.UpdateRefundAsync(refund);

                // Book the draft credit note
                string idempotencyKey = Nop.Core.CommonHelper.EnsureMaximumLength($"{refund.IdempotencyKey ?? $"nop-ecc-created-{refund.Id}"}-{refund.Attempts}", 100);
                // The key is the stored or default key plus the attempt count, cut to 100
                // characters; e.g. refund 7 with no stored key on attempt 2 gives
                // nop-ecc-created-7-2.
                var response = await _apiClient.BookDraftInvoiceAsync(connection, refund.CreditNoteDraftNumber.Value, idempotencyKey);

                details.Add(response.FormatDetails());

                // Success needs both the success flag and a positive booked number; anything else
                // falls through to the error branches.
                if (response.IsSuccess && response.Data is { BookedInvoiceNumber: > 0 })
                {
                    ApplyBookedCreditNote(refund, response.Data);
                    await FinishRefundAsync(refund, record, settings);
                    await CompleteRefundAsync(refund, settings, $"{refundLabel} {GetCreditNoteName(refund)} {response.Data.GrossAmount} processed", string.Join(Environment.NewLine + Environment.NewLine, details), warning);
                    return (true, false);
                }

                if (response.IsNotFound)
                {
                    // The credit note may already be booked in e-conomic (this can be a retry)
                    var existing = await FindCreatedCreditNoteAsync(refund, connection, reference, -Math.Abs(refund.Amount));

                    // A stop signal postpones the refund without counting an attempt and aborts
                    // the run.
                    if (existing.StopRun)
                    {
                        await PostponeRefundAsync(refund, settings, existing.Error, existing.RetryAtUtc);
                        return (null, true);
                    }
                    else if (existing.Booked is not null)
                    {
                        ApplyBookedCreditNote(refund, existing.Booked);
                        await FinishRefundAsync(refund, record, settings);
                        await CompleteRefundAsync(refund, settings, refundLabel + " " + GetCreditNoteName(refund) + " processed", string.Join(Environment.NewLine + Environment.NewLine, details), warning);
                        return (true, false);
                    }
                    else
                    {
                        // No booked match exists either, so the draft link, status, key and
                        // uncertainty are cleared and the failure is marked retryable.
                        refund.CreditNoteDraftNumber = null;
                        refund.CreditNoteStatus = null;
                        refund.IdempotencyKey = null;
                        refund.UncertainSinceUtc = null;
                        await FailRefundAsync(refund, order, settings, "Not found in e-conomic", string.Join(Environment.NewLine + Environment.NewLine, details), true);
                        return (false, false);
                    }
                }

                // A definite answer clears the uncertainty and issues a new key for the next
                // attempt; an uncertain answer keeps both.
                if (!response.IsUncertain)
                {
                    refund.UncertainSinceUtc = null;
                    refund.IdempotencyKey = NewIdempotencyKey("nop-ecc-retry", refund.Id);
                }

                // Connection problems postpone without spending an attempt and abort the rest of
                // the run.
                if (response.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, response.Error, response.RetryAtUtc);
                    return (null, true);
                }
                else
                {
                    // Validation errors are passed as not retryable, which abandons the refund at
                    // once; the message says whether e-conomic received the request.
                    await FailRefundAsync(refund, order, settings, $"Processing of draft invoice number {refund.CreditNoteDraftNumber} raised an error: {response.Error ?? "Unknown error"}{(response.IsUncertain ? " Since the request did not get a response it is unknown if it was processed in e-conomic" : " The message was delivered and e-conomic could not process it or refused the request")}.", string.Join(Environment.NewLine + Environment.NewLine, details), !response.IsValidationError);
                    return (false, false);
                }
            }
        }
    }
}
