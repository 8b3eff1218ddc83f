/*
 * Books the draft invoice of a sync record and routes the outcome. A booked number links the
 * invoice, and a not-found answer triggers a search for documents that may already exist.
 * Connection problems postpone the record, and anything else fails it. The record is marked
 * uncertain before the request, and that mark is cleared afterwards only when the response is
 * certain.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Models;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Services.Directory;
using Nop.Services.Catalog;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    public partial class EConomicService : IEConomicService
    {
        private async Task<EConomicUploadResult> BookDraftAsync(EConomicOrderSync record, Order order, EConomicIntegrationSettings settings,
            EConomicConnection connection, EConomicDraftInvoice draftInvoice = null, IList<string> warnings = null, IList<string> details = null)
        {
            // The record must already hold a draft number; reading .Value throws
            // InvalidOperationException when it is null.
            var draftInvoiceNumber = record.DraftInvoiceNumber!.Value;
            // Callers may pass null. Lists that are passed in receive the warnings and response
            // details appended here.
            warnings ??= new List<string>();
            details ??= new List<string>();

            //an uncertain attempt may have reached e-conomic, so the document search must not be bypassed
            record.UncertainSinceUtc = DateTime.UtcNow;
            // Saved before the request, so the uncertainty mark survives even if the process stops
            // while the request is in flight.
            await _orderSyncService.UpdateAsync(record);

            //an unchanged source state must not create a second document, so the same identity is used for retries
            var idempotencyKey = CommonHelper.EnsureMaximumLength($"{record.IdempotencyKey ?? $"booking-key-{record.OrderId}"}:{record.Attempts}", 100);
            // The key is the stored IdempotencyKey, or booking-key-{OrderId} when none is stored,
            // followed by the attempt count and cut to 100 characters. With no stored key, order
            // 17 and 2 attempts, the key is booking-key-17:2.
            var bookResponse = await _apiClient.BookDraftInvoiceAsync(connection, draftInvoiceNumber, idempotencyKey);
            // Formatted response details are collected so that a failure can report them joined
            // together.
            details.Add(bookResponse.FormatDetails());

            // Success also needs a positive booked number. A success with no data or a 0 number
            // falls through to the failure path below.
            if (bookResponse.IsSuccess && bookResponse.Data?.BookedInvoiceNumber > 0)
            {
                // A cached booking answer still links the invoice, but a warning is added asking
                // for the booked invoice to be checked.
                if (bookResponse.IsResultFromCache)
                    warnings.Add("de e-conomic returnerede et tidligere cached booking-svar; kontroller faktura under booket revnr.");

                await _logService.LogAsync(settings, order.StoreId, EConomicLogType.Booking, EConomicLogLevel.Success,
                    $"Draft invoice {draftInvoiceNumber} for order {order.CustomOrderNumber} was booked as {bookResponse.Data.BookedInvoiceNumber}.", orderId: order.Id);
                // alreadyExisted is false because this request did the booking.
                return await LinkUploadedAsync(record, order, settings, connection, draftInvoice, bookResponse.Data, warnings,
                    details, alreadyExisted: false);
            }
            else if (bookResponse.IsNotFound)
            {
                //a missing booking response may hide a completed external operation, so booked and draft documents need locating
                var documentLookup = await FindCreatedInvoiceAsync(record, order, connection, order.CustomOrderNumber, record.InvoiceTotal);
                // When the lookup asks to stop the run, the record is postponed until the lookup's
                // retry time.
                if (documentLookup.StopRun)
                    return await PostponeAsync(record, order, settings, documentLookup.Error, documentLookup.RetryAtUtc);

                // A lookup error fails the upload, with the last argument set to true.
                if (!string.IsNullOrEmpty(documentLookup.Error))
                    return await FailUploadAsync(record, order, settings,
                        $"Could not determine the booking result for order {order.CustomOrderNumber}: {documentLookup.Error}",
                        documentLookup.Details, EConomicLogType.Booking, true);

                // A booked invoice found by the lookup is linked as already existing.
                if (documentLookup.Booked != null)
                    return await LinkUploadedAsync(record, order, settings, connection, draftInvoice,
                        documentLookup.Booked, warnings, details, alreadyExisted: true);

                // When the lookup reports neither an error nor a booked invoice, the record is
                // handled as a deleted draft.
                return await MarkDraftDeletedAsync(record, order, settings);
            }

            //an uncertain transport result stays protected even when the documents could not be confirmed yet
            if (!bookResponse.IsUncertain)
            {
                // A certain response clears the mark and gives the record a fresh key from
                // NewIdempotencyKey, so the next attempt uses a new identity.
                record.UncertainSinceUtc = null;
                record.IdempotencyKey = NewIdempotencyKey("order", record.OrderId);
            }

            // The response's retry time is passed on, so the record waits until then.
            if (bookResponse.IsConnectionProblem)
                return await PostponeAsync(record, order, settings, bookResponse.Error, bookResponse.RetryAtUtc);

            // The details are joined with blank lines. The final argument is true for every error
            // except a validation error, and an uncertain response adds a note to the message.
            record.InvoiceStatus = "FAILED";
            return await FailUploadAsync(record, order, settings, $"Draft invoice {draftInvoiceNumber} failed: "
                    + (bookResponse.Error ?? "Ukendt fejl") + (bookResponse.IsUncertain ? " Det kan ikke garanteres, at der ikke stadig findes en faktura i e-conomic." : ""),
                string.Join($"{Environment.NewLine}{Environment.NewLine}", details), EConomicLogType.Booking, !bookResponse.IsValidationError);
        }
    }
}
