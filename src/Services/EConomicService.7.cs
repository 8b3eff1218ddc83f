using System.Collections.Concurrent;
using System.Net.Http;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Events;
using MelveVo.Plugin.Misc.EConomicIntegration.Logger;
using Microsoft.Extensions.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Core.Http;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Core.Domain.Directory;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>
/// e-conomic synchronization service
/// </summary>
public partial class EConomicService : IEConomicService
{
    /// <summary>
    /// Finds a credit note that may already exist in e-conomic
    /// </summary>
    /// <param name="refund">Refund document synchronization record</param>
    /// <param name="connection">Integration connection</param>
    /// <param name="reference">e-conomic reference</param>
    /// <param name="expectedTotal">Expected gross amount</param>
    /// <returns>Result</returns>
    protected virtual async Task<DocumentLookup> FindCreatedCreditNoteAsync(EConomicRefundSync refund, EConomicConnection connection, string reference, decimal expectedTotal)
    {
        //search in existing invoices and drafts
        var booked = await _apiClient.FindBookedByReferenceAsync(connection, reference);
        if (!booked.IsSuccess)
            return new DocumentLookup().Fail(booked);

        var drafts = await _apiClient.FindDraftsByReferenceAsync(connection, reference);
        if (!drafts.IsSuccess)
            return new DocumentLookup().Fail(drafts);

        var bookedCreditNotes = (booked.Data?.Collection ?? []).Where(invoice => invoice.Reference.IsSameText(reference)).ToList();
        var draftCreditNotes = (drafts.Data?.Collection ?? []).Where(invoice => invoice.Reference.IsSameText(reference)).ToList();

        var ownershipRequests = await _orderSyncService.GetRefundsByCreditNoteNumbersAsync(
            connection.AgreementNumber,
            draftCreditNotes.Select(invoice => invoice.DraftInvoiceNumber!.Value).ToArray(),
            bookedCreditNotes.Select(invoice => invoice.BookedInvoiceNumber!.Value).ToArray());

        var ownedDrafts = ownershipRequests
            .Where(item => item.RefundID != refund.RefundID && item.AgreementNumber == connection.AgreementNumber && item.CreditNoteDraftNumber.HasValue)
            .Select(item => item.CreditNoteDraftNumber.Value)
            .ToHashSet();

        var ownedBooked = ownershipRequests
            .Where(item => item.RefundID != refund.RefundID && item.AgreementNumber == connection.AgreementNumber && item.CreditNoteBookedNumber.HasValue)
            .Select(item => item.CreditNoteBookedNumber.Value)
            .ToHashSet();

        //remove credit notes that already belong to another refund
        bookedCreditNotes = bookedCreditNotes.Where(invoice => !ownedBooked.Contains(invoice.BookedInvoiceNumber!.Value)).ToList();
        draftCreditNotes = draftCreditNotes.Where(invoice => !ownedDrafts.Contains(invoice.DraftInvoiceNumber!.Value)).ToList();

        //the reference and total identify the currently searched credit note
        var result = new DocumentLookup
        {
            Booked = bookedCreditNotes.FirstOrDefault(invoice => invoice.GrossAmount == expectedTotal)
        };
        if (result.Booked == null)
            result.Draft = draftCreditNotes.FirstOrDefault(invoice => invoice.GrossAmount == expectedTotal);

        //if there is only one such document, use it even when the total is different
        if (result.Booked == null && result.Draft == null && bookedCreditNotes.Count + draftCreditNotes.Count == 1)
        {
            result.Booked = bookedCreditNotes.FirstOrDefault();
            result.Draft = draftCreditNotes.FirstOrDefault();

            var invoice = result.Booked ?? result.Draft;
            result.Warning = $"The created credit note has a different gross amount ({invoice.GrossAmount}) from the expected record ({expectedTotal}). It was accepted by invoice and journal entry number.";
        }

        return result;
    }

    /// <summary>
    /// Books a credit note
    /// </summary>
    /// <param name="refund">Refund document synchronization record</param>
    /// <param name="record">Order synchronization record</param>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <param name="connection">Integration connection</param>
    /// <param name="reference">e-conomic reference</param>
    /// <param name="details">Error details</param>
    /// <param name="warning">Warning</param>
    /// <returns>Result</returns>
    protected virtual async Task<(bool? Success, bool StopRun)> BookCreditNoteAsync(EConomicRefundSync refund, EConomicOrderSync record, Order order, EConomicIntegrationSettings settings, EConomicConnection connection, string reference, List<string> details, string warning = null)
    {
        var response = await _apiClient.BookDraftCreditNoteAsync(connection, refund.CreditNoteDraftNumber.Value);
        if (response.IsNotFound)
        {
            //check whether e-conomic booked the invoice despite an unclear API response
            var existing = await FindCreatedCreditNoteAsync(refund, connection, reference, refund.CreditNoteTotalAmount);
            if (existing.StopRun)
            {
                await PostponeRefundAsync(refund, settings, existing.Error, existing.RetryAtUtc);

                return (null, true);
            }

            if (!string.IsNullOrEmpty(existing.Error))
            {
                await FailRefundAsync(refund, order, settings, $"Draft credit note {refund.CreditNoteDraftNumber} was not found and the created credit note could not be verified: {existing.Error}", existing.Details, true);

                return (false, false);
            }

            if (existing.Booked != null)
                ApplyBookedCreditNote(refund, existing.Booked);
            else
            {
                await PostponeRefundAsync(refund, settings, "The created credit note could not be found in e-conomic");

                return (null, true);
            }
        }
        else if (!response.IsSuccess)
        {
            if (response.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, response.Error, response.RetryAtUtc);

                return (null, true);
            }

            await FailRefundAsync(refund, order, settings, $"Failed to book draft credit note {refund.CreditNoteDraftNumber}: {response.Error}", response.FormatDetails(), !response.IsValidationError);

            return (false, false);
        }
        else
            ApplyBookedCreditNote(refund, response.Data);

        await _orderSyncService.UpdateRefundAsync(refund);

        await CompleteRefundAsync(refund, settings, $"Credit note for order {order.CustomOrderNumber} was booked in e-conomic", detailsMessage: warning, detailsLogLevel: EConomicLogLevel.Warning);

        return (true, false);
    }

    /// <summary>
    /// Applies a booked credit note
    /// </summary>
    /// <param name="refund">Refund document synchronization record</param>
    /// <param name="creditNote">Booked credit note</param>
    protected static void ApplyBookedCreditNote(EConomicRefundSync refund, EConomicBookedInvoice creditNote)
    {
        refund.CreditNoteBookedNumber = creditNote.BookedInvoiceNumber ?? refund.CreditNoteBookedNumber;
        refund.CreditNoteStatus = !creditNote.Remainder.HasValue || creditNote.Remainder.Value != decimal.Zero
            ? "Unpaid"
            : "Paid";
    }

    /// <summary>
    /// Completes the voiding refund
    /// </summary>
    /// <param name="refund">Refund document synchronization record</param>
    /// <param name="record">Order synchronization record</param>
    /// <param name="settings">Settings</param>
    protected virtual async Task FinishRefundAsync(EConomicRefundSync refund, EConomicOrderSync record, EConomicIntegrationSettings settings)
    {
        if (refund.RefundType != EConomicRefundType.Void || record.Status == EConomicSyncStatus.Voided)
            return;

        record.Status = EConomicSyncStatus.Voided;
        record.PaymentStatus = EConomicPaymentStatus.Voided;
        await _orderSyncService.UpdateAsync(record);
    }

    /// <summary>
    /// Deletes a draft invoice
    /// </summary>
    /// <param name="refund">Refund document synchronization record</param>
    /// <param name="record">Order synchronization record</param>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <param name="connection">Integration connection</param>
    /// <returns>Result</returns>
    protected virtual async Task<(bool? Success, bool StopRun)> DeleteDraftAsync(EConomicRefundSync refund, EConomicOrderSync record, Order order, EConomicIntegrationSettings settings, EConomicConnection connection)
    {
        var draftNumber = record.DraftInvoiceNumber.Value;

        var response = await _apiClient.DeleteDraftInvoiceAsync(connection, draftNumber);
        if (response.IsNotFound)
        {
            //check whether e-conomic completed the voiding despite an unclear API response
            var existing = await FindCreatedInvoiceAsync(record, order, connection, order.CustomOrderNumber, record.InvoiceTotal);
            if (existing.StopRun)
            {
                await PostponeRefundAsync(refund, settings, existing.Error, existing.RetryAtUtc);

                return (null, true);
            }

            if (!string.IsNullOrEmpty(existing.Error))
            {
                await FailRefundAsync(refund, order, settings, $"Failed to delete draft invoice {draftNumber}, it was not found and the invoice could not be verified: {existing.Error}", existing.Details, true);

                return (false, false);
            }

            if (existing.Booked != null)
            {
                //the original invoice was created and booked
                //the refund will handle the credit note the next time it's processed
                ApplyBookedInvoice(record, existing.Booked, settings);
                await _orderSyncService.UpdateAsync(record);

                refund.Status = EConomicRefundStatus.Pending;
                await _orderSyncService.UpdateRefundAsync(refund);

                return await SendRefundAsync(refund, settings, connection, UploadSource.Scheduled);
            }
        }
        else if (!response.IsSuccess)
        {
            if (response.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, response.Error, response.RetryAtUtc);

                return (null, true);
            }

            await FailRefundAsync(refund, order, settings, $"Failed to delete draft invoice {draftNumber}: {response.Error}", response.FormatDetails(), !response.IsValidationError);

            return (false, false);
        }

        record.Status = EConomicSyncStatus.Voided;
        record.InvoiceStatus = "Deleted";
        record.PaymentStatus = EConomicPaymentStatus.Voided;
        record.DocumentStatus = EConomicDocumentStatus.None;
        record.LastError = null;
        await _orderSyncService.UpdateAsync(record);

        refund.DraftDeleted = true;
        refund.AgreementNumber = connection.AgreementNumber;

        await CompleteRefundAsync(refund, settings, $"Draft invoice {draftNumber} was deleted - order {order.CustomOrderNumber} was voided", response.FormatDetails());

        return (true, false);
    }

    /// <summary>
    /// Sends a credit note
    /// </summary>
    /// <param name="refund">Refund document synchronization record</param>
    /// <param name="record">Order synchronization record</param>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <param name="connection">Integration connection</param>
    /// <param name="orderRefunds">All refunds for an order</param>
    /// <returns>Result</returns>
    protected virtual async Task<(bool? Success, bool StopRun)> SendCreditNoteAsync(EConomicRefundSync refund, EConomicOrderSync record, Order order, EConomicIntegrationSettings settings, EConomicConnection connection, IList<EConomicRefundSync> orderRefunds)
    {
        //skip if all documents have already been created
        if (refund.CreditNoteBookedNumber != null && refund.CreditNoteDraftNumber != null)
            return await CompleteKnownCreditNoteAsync(refund, record, order, settings, connection, orderRefunds);

        //if the draft is known, cancel the booking
        int draftNumber;
        if (refund.CreditNoteDraftNumber != null)
        {
            _logger.Information($"Known credit note draft number {refund.CreditNoteDraftNumber} found", prefix: $"refund {refund.RefundID}");

            //cancel the booking of the known credit note
            var response = await _apiClient.UnbookDraftCreditNoteAsync(connection, refund.CreditNoteDraftNumber.Value);
            if (response.IsSuccess)
            {
                refund.CreditNoteBookedNumber = null;
                await _orderSyncService.UpdateRefundAsync(refund);

                //credit note is booked over, assign the draft number to proceed to the steps for the booked credit note
                draftNumber = refund.CreditNoteDraftNumber.Value;
            }

            else if (response.IsNotFound)
            {
                _logger.Information($"Draft credit note {refund.CreditNoteDraftNumber} no longer exists", prefix: $"refund {refund.RefundID}");

                //credit note was not found, set sequence to new to find the next available sequence number
                refund.CreditNoteDraftNumber = null;
                refund.CreditNoteBookedNumber = null;
                await _orderSyncService.UpdateRefundAsync(refund);

                return await SendCreditNoteAsync(refund, record, order, settings, connection, orderRefunds);
            }
            else if (response.IsAlreadyBooked)
            {
                var booked = await _apiClient.GetBookedInvoiceAsync(connection, refund.CreditNoteDraftNumber.Value);
                if (booked.IsSuccess)
                {
                    _logger.Warning($"Draft credit note {refund.CreditNoteDraftNumber} is already booked - credit note number is {booked.Data.BookedInvoiceNumber}", prefix: $"refund {refund.RefundID}");
                    await CompleteRefundAsync(refund, settings, $"Credit note for order {order.CustomOrderNumber} was already booked", detailsMessage: "The credit note was already exists as booked", detailsLogLevel: EConomicLogLevel.Warning);

                    return (true, false);
                }
                else if (booked.IsNotFound)
                {
                    _logger.Information($"Booked credit note not found - re-booking draft credit note {refund.CreditNoteDraftNumber}", prefix: $"refund {refund.RefundID}");

                    //draft credit note exists, due to e-conomic in some cases does not return credit notes already booked
                    return await BookCreditNoteAsync(refund, record, order, settings, connection, reference: EConomicInvoiceBuilder.GetCreditNoteReference(order, GetRefundSequence(refund, orderRefunds)), details: []);
                }
                else
                {
                    await FailRefundAsync(refund, order, settings, $"Failed to retrieve booked credit note {refund.CreditNoteDraftNumber}: {booked.Error}", booked.FormatDetails(), !booked.IsConnectionProblem && !booked.IsValidationError);

                    return (false, booked.IsConnectionProblem);
                }
            }
            else
            {
                await FailRefundAsync(refund, order, settings, $"Failed to cancel booking on credit note {refund.CreditNoteDraftNumber}: {response.Error}", response.FormatDetails(), !response.IsValidationError);

                return (false, response.IsConnectionProblem);
            }
        }
        else
        {
            // this is the first time a credit note is sent for this refund

            //get the maximum assigned credit note number for this e-conomic legal entity
            //this is required as draft credit notes are not sequential, just numbered uniquely
            var refundsPerDraft = refund.CreditNoteDraftNumber == null && await _orderSyncService.AnyOtherRefundHasCreditNoteDraftAsync(refund.RefundID, refund.AgreementNumber)
                ? 2  //there is at least one refund with a credit note - reserve two refunds per refund but continue search at next (incomplete) refund
                : 1; //there is no refund with a credit note - or the current refund has one - use 1 reserved slot per refund

            var maximum = await _orderSyncService.GetMaximumCreditNoteDraftNumberAsync(connection.CreditNoteSequenceStart, connection.AgreementNumber) ?? 0;
            draftNumber = maximum + (refundsPerDraft * orderRefunds.Count);

            //save the number before going in case the request timeouts, and a subsequent request will continue here
            refund.CreditNoteDraftNumber = draftNumber;
            await _orderSyncService.UpdateRefundAsync(refund);
        }

        _logger.Information($"Creating draft credit note {draftNumber} in e-conomic - cancelled lines: {string.Join(",", refund.RefundedOrderItems.Select(item => item.ReferenceNo))}", prefix: $"refund {refund.RefundID}");

        //temporary fix to link refunds created by an existing plugin with orders provided to the client in advance
        var negativeOrderNumber = ResolveOrderNumber(record, order);

        //build the credit note
        var builder = await _orderSyncService.PrepareRefundBuilderAsync(negativeOrderNumber, refund, draftNumber, settings, connection);
        var request = builder.BuildCreditNoteRequest();

        //validate lines against e-conomic
        //if there is any mismatch - revert to sum-based handling of credit note

        //retrieve products
        var skus = request.Lines.Select(x => x.Product.ProductNumber).Where(x => !string.Equals(x, settings.ShippingItemNumber, StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
        var productResult = await _apiClient.GetProductsFromProductNumbersAsync(connection, skus);
        if (!productResult.IsSuccess)
        {
            await FailRefundAsync(refund, order, settings, $"Failed to retrieve products for {record.NopOrderNumber} {refund.SchemeRefundID} from e-conomic - Products: {string.Join(",", skus)}: {productResult.Error}", productResult.FormatDetails(), !productResult.IsConnectionProblem);

            return (false, productResult.IsConnectionProblem);
        }

        var productList = productResult.Data?.Collection?.ToList();
        var missingProducts = skus.Except(productList.Select(x => x.ProductNumber), StringComparer.OrdinalIgnoreCase).ToList();

        if (missingProducts.Any())
        {
            await FailRefundAsync(refund, order, settings, $"{missingProducts.Count} product(s) were not found in e-conomic for the order - missing products: {string.Join(",", missingProducts)}", errorType: EConomicIntegrationErrorType.MissingProduct);

            return (false, false);
        }

        _logger.Information($"Retrieved {productList.Count} products from e-conomic for {string.Join(",", skus)}", prefix: $"refund {refund.RefundID}");

        if (refund.ItemRefundAmount != 0 || refund.ShippingRefundAmount != 0)
        {
            foreach (var item in request.Lines)
            {
                var product = productList.FirstOrDefault(p => p.ProductNumber == item.Product.ProductNumber);
                if (product == null && item.Product.ProductNumber != settings.ShippingItemNumber)
                {
                    await FailRefundAsync(refund, order, settings, $"The product associated with the refund line is missing in e-conomic for {record.NopOrderNumber} {refund.SchemeRefundID} from e-conomic - Product: {item.Product.ProductNumber}: {productResult.Error}", productResult.FormatDetails(), false);

                    return (false, false);
                }

                var tolerance = settings.ProductPriceTolerance ?? 0.01m;
                if (product != null && Math.Abs(product.SalesPrice - item.UnitNetPrice) > tolerance)
                {
                    //check whether the line can be corrected by a reversal before the overall safety mechanism
                    if (refund.AllLinesRefunded && Math.Abs(refund.ItemRefundNetAmount) != decimal.Zero)
                    {
                        //the difference was already checked when the refund amount was registered
                        continue;
                    }

                    //force sum-based handling
                    _logger.Warning($"The price of the product associated with the refund line differs in e-conomic for {record.NopOrderNumber} {refund.SchemeRefundID} from e-conomic - Product: {item.Product.ProductNumber} - Price: {item.UnitNetPrice} - e-conomic price: {product.SalesPrice}");
                    return await SendSumBasedCreditNoteAsync(refund, record, order, settings, connection, draftNumber, forceGeneratedProduct: true, warnings: [$"The price of the product associated with the refund line differs in e-conomic for {record.NopOrderNumber} {refund.SchemeRefundID} from e-conomic - Product: {item.Product.ProductNumber} - Order price: {item.UnitNetPrice} - e-conomic price: {product.SalesPrice}"]);
                }
            }
        }

        //create the credit note in e-conomic
        return await CreateCreditNoteAsync(refund, record, order, settings, connection, request, product: null);
    }

    /// <summary>
    /// Completes an already booked or an already handled credit note
    /// </summary>
    /// <param name="refund">Refund document synchronization record</param>
    /// <param name="record">Order synchronization record</param>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <param name="connection">Integration connection</param>
    /// <param name="orderRefunds">All refunds for an order</param>
    /// <returns>Result</returns>
    protected virtual async Task<(bool? Success, bool StopRun)> CompleteKnownCreditNoteAsync(EConomicRefundSync refund, EConomicOrderSync record, Order order, EConomicIntegrationSettings settings, EConomicConnection connection, IList<EConomicRefundSync> orderRefunds)
    {
        return await BookCreditNoteAsync(refund, record, order, settings, connection, reference: EConomicInvoiceBuilder.GetCreditNoteReference(order, GetRefundSequence(refund, orderRefunds)), details: []);
    }
}
