using System.Collections.Concurrent;
using System.Net.Http;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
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

        var bookedCreditNotes = (booked.Data?.Collection ?? []).Where(invoice => string.Equals(invoice.References?.Other?.Trim(), reference, StringComparison.OrdinalIgnoreCase)).ToList();
        var draftCreditNotes = (drafts.Data?.Collection ?? []).Where(invoice => string.Equals(invoice.References?.Other?.Trim(), reference, StringComparison.OrdinalIgnoreCase)).ToList();

        var owningRefunds = await _orderSyncService.GetRefundsByCreditNoteNumbersAsync(
            connection.AgreementNumber,
            draftCreditNotes.Select(invoice => invoice.DraftInvoiceNumber!.Value).ToArray(),
            bookedCreditNotes.Select(invoice => invoice.BookedInvoiceNumber!.Value).ToArray());

        var ownedDrafts = owningRefunds
            .Where(item => item.Id != refund.Id && item.AgreementNumber == connection.AgreementNumber && item.CreditNoteDraftNumber.HasValue)
            .Select(item => item.CreditNoteDraftNumber.Value)
            .ToHashSet();

        var ownedBooked = owningRefunds
            .Where(item => item.Id != refund.Id && item.AgreementNumber == connection.AgreementNumber && item.CreditNoteBookedNumber.HasValue)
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
    /// Finds an invoice that may already exist in e-conomic
    /// </summary>
    /// <param name="record">Order synchronization record</param>
    /// <param name="order">Order</param>
    /// <param name="connection">Integration connection</param>
    /// <param name="reference">e-conomic reference</param>
    /// <param name="expectedTotal">Expected gross amount</param>
    /// <returns>Result</returns>
    protected virtual async Task<DocumentLookup> FindCreatedInvoiceAsync(EConomicOrderSync record, Order order, EConomicConnection connection, string reference, decimal expectedTotal)
    {
        //the order number is the reference; an order that no longer exists is searched by its identifier
        if (string.IsNullOrWhiteSpace(reference))
            reference = order?.Id.ToString() ?? record.OrderId.ToString();

        //search in existing invoices and drafts
        var booked = await _apiClient.FindBookedByReferenceAsync(connection, reference);
        if (!booked.IsSuccess)
            return new DocumentLookup().Fail(booked);

        var drafts = await _apiClient.FindDraftsByReferenceAsync(connection, reference);
        if (!drafts.IsSuccess)
            return new DocumentLookup().Fail(drafts);

        var bookedInvoices = (booked.Data?.Collection ?? []).Where(invoice => invoice.BookedInvoiceNumber.HasValue &&
            string.Equals(invoice.References?.Other?.Trim(), reference, StringComparison.OrdinalIgnoreCase)).ToList();
        var draftInvoices = (drafts.Data?.Collection ?? []).Where(invoice => invoice.DraftInvoiceNumber.HasValue &&
            string.Equals(invoice.References?.Other?.Trim(), reference, StringComparison.OrdinalIgnoreCase)).ToList();

        //remove invoices that already belong to another order
        var ownedDrafts = (await _orderSyncService.GetByDraftNumbersAsync(connection.AgreementNumber,
                draftInvoices.Select(invoice => invoice.DraftInvoiceNumber!.Value).ToArray()))
            .Where(item => item.Id != record.Id && item.DraftInvoiceNumber.HasValue)
            .Select(item => item.DraftInvoiceNumber.Value)
            .ToHashSet();

        var ownedBooked = (await _orderSyncService.GetByBookedNumbersAsync(connection.AgreementNumber,
                bookedInvoices.Select(invoice => invoice.BookedInvoiceNumber!.Value).ToArray()))
            .Where(item => item.Id != record.Id && item.BookedInvoiceNumber.HasValue)
            .Select(item => item.BookedInvoiceNumber.Value)
            .ToHashSet();

        bookedInvoices = bookedInvoices.Where(invoice => !ownedBooked.Contains(invoice.BookedInvoiceNumber!.Value)).ToList();
        draftInvoices = draftInvoices.Where(invoice => !ownedDrafts.Contains(invoice.DraftInvoiceNumber!.Value)).ToList();

        //the reference and total identify the currently searched invoice
        var result = new DocumentLookup
        {
            Booked = bookedInvoices.FirstOrDefault(invoice => invoice.GrossAmount == expectedTotal)
        };
        if (result.Booked == null)
            result.Draft = draftInvoices.FirstOrDefault(invoice => invoice.GrossAmount == expectedTotal);

        //if there is only one such document, use it even when the total is different
        if (result.Booked == null && result.Draft == null && bookedInvoices.Count + draftInvoices.Count == 1)
        {
            result.Booked = bookedInvoices.FirstOrDefault();
            result.Draft = draftInvoices.FirstOrDefault();

            var invoice = result.Booked ?? result.Draft;
            result.Warning = $"The invoice found in e-conomic for reference {reference} has a different gross amount ({invoice.GrossAmount}) from the expected total ({expectedTotal}). It was accepted because it is the only invoice with this reference.";
        }

        return result;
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
    /// Applies a booked invoice: its number, totals and payment state, and queues its document when
    /// the settings send or attach invoices
    /// </summary>
    /// <param name="record">Order synchronization record</param>
    /// <param name="invoice">Booked invoice</param>
    /// <param name="settings">Settings</param>
    protected static void ApplyBookedInvoice(EConomicOrderSync record, EConomicBookedInvoice invoice, EConomicIntegrationSettings settings)
    {
        record.BookedInvoiceNumber = invoice.BookedInvoiceNumber ?? record.BookedInvoiceNumber;
        record.InvoiceStatus = EConomicDefaults.StatusBooked;
        record.InvoiceTotal = invoice.GrossAmount ?? record.InvoiceTotal;
        record.Remainder = invoice.Remainder ?? record.Remainder;
        record.CurrencyCode = invoice.Currency ?? record.CurrencyCode;
        record.CustomerNumber = invoice.Customer?.CustomerNumber ?? record.CustomerNumber;
        record.VatZoneNumber = invoice.Recipient?.VatZone?.VatZoneNumber ?? record.VatZoneNumber;
        record.BookedOnUtc ??= DateTime.UtcNow;

        //a voided order stays voided; otherwise a booked invoice without remainder is paid
        if (record.PaymentStatus != EConomicPaymentStatus.Voided)
        {
            record.PaymentStatus = invoice.Remainder == decimal.Zero
                ? EConomicPaymentStatus.Paid
                : EConomicPaymentStatus.Open;
            if (record.PaymentStatus == EConomicPaymentStatus.Paid)
                record.PaidOnUtc ??= DateTime.UtcNow;
        }

        if (record.DocumentStatus == EConomicDocumentStatus.None && (settings.SendInvoiceEmail || settings.AddInvoiceToOrderNotes && record.OrderNoteId == 0))
            record.DocumentStatus = EConomicDocumentStatus.Pending;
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
        record.InvoiceStatus = EConomicDefaults.StatusDeleted;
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
        return await ProcessRefundAsync(refund, order, settings, record, [], null, connection, EConomicInvoiceBuilder.GetCreditNoteReference(order, GetRefundSequence(refund, orderRefunds)));
    }
}
