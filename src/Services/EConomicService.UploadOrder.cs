/*
 * Moves one order's sync record through the eConomic export, one step per call. A record that is
 * already final, or that has a booked number, is reported without changes. A draft left from an
 * earlier run is booked, linked or searched for. A record whose last send may have reached
 * eConomic is first matched against existing invoices. Only after that does the method build the
 * invoice, resolve the customer, layout and products, create the draft, check its total and book
 * it. The record is saved with UncertainSinceUtc set before the draft request, and that field
 * steers the recovery branches on the next call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Infrastructure;
using MelveVo.Plugin.Misc.EConomicIntegration.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Seo;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    public partial class EConomicService : IEConomicService
    {
        /// <summary>
        /// The order, settings, store and connection are optional and are loaded or created only
        /// when the caller passes null, so a batch can share them across records.
        /// </summary>
        public async Task<EConomicUploadResult> UploadOrderAsync(EConomicOrderSync record,
            Order order = null,
            EConomicIntegrationSettings settings = null,
            Store store = null,
            EConomicConnection connection = null,
            UploadSource source = UploadSource.Manual)
        {
            // Final state — report the result without touching eConomic.
            if (record.Status == EConomicSyncStatus.Uploaded || record.Status == EConomicSyncStatus.Voided)
                if (record.HasDocument)
                    return GetExistingResult(record);
            // The order can still be null here, for example after it was deleted. The
            // booked-number shortcut checks for that, and GetExportBlocker turns null into a skip.
            order ??= await _orderService.GetOrderByIdAsync(record.OrderId);
            // A booked invoice number is final, whatever the stored status says, so the record is
            // marked Uploaded and eConomic is not called.
            if (order != null && record.BookedInvoiceNumber != null)
            {
                record.Status = EConomicSyncStatus.Uploaded;
                record.LastError = null;
                record.NextAttemptOnUtc = null;
                await _orderSyncService.UpdateAsync(record);
                return GetExistingResult(record);
            }
            // A draft exists but has not been booked yet; this flag selects the draft branch
            // below.
            var hasDraftStep = record.DraftInvoiceNumber != null && record.InvoiceStatus != EConomicDefaults.StatusBooked;
            var blocker = GetExportBlocker(order, settings, source);
            // A blocker skips the record at once only when nothing may be in flight in eConomic.
            // With an uncertain send or an open draft, the code goes on so that the remote state
            // gets settled first.
            if (blocker != null && (order == null || (record.UncertainSinceUtc == null && !hasDraftStep)))
                return await SkipRecordAsync(record, order, settings, blocker);
            store ??= await _storeService.GetStoreByIdAsync(order.StoreId);
            if (store == null)
                return await FailUploadAsync(record, order, settings,
                    $"Could not load the store of order {order.CustomOrderNumber} (store {order.StoreId}).",
                    failedStep: EConomicLogType.OrderUpload, retryable: false);
            // This check comes after the blocker check, so blocked orders are skipped with their
            // own reason even when the export is off.
            if (!IsEnabledAndConfigured(settings))
                return await SkipRecordAsync(record, order, settings, "eConomic export is disabled");
            connection ??= CreateConnection(settings, order.StoreId);
            // A demo connection postpones the record instead of failing it.
            if (connection.IsDemo)
                return await PostponeAsync(record, order, settings, GetDemoMessage());
            // The source is saved later by whichever update or outcome helper ends this call.
            record.LastSource = source;
            if (hasDraftStep)
            {
                // An order that became blocked after its draft was created still has its draft
                // checked and linked, but it is not booked.
                var mayBook = blocker == null && settings.BookInvoices;
                // When the last step ended in a known state, the draft is booked without reading
                // it first.
                if (mayBook && record.UncertainSinceUtc == null)
                    return await BookDraftAsync(record, order, settings, connection);
                var check = await _apiClient.GetDraftInvoiceAsync(connection, record.DraftInvoiceNumber.Value);
                if (check.IsConnectionProblem)
                    return await PostponeAsync(record, order, settings, check.Error, check.RetryAtUtc);
                if (check.IsSuccess && check.Data != null)
                {
                    return mayBook
                        ? await BookDraftAsync(record, order, settings, connection, check.Data)
                        : await LinkUploadedAsync(record, order, settings, connection, check.Data);
                }
                // Any read error other than "not found" is a retryable failure; only a missing
                // draft leads to the search below.
                if (!check.IsNotFound)
                    return await FailUploadAsync(record, order, settings,
                        $"Could not read draft {record.DraftInvoiceNumber} from eConomic: {check.Error}",
                        check.FormatDetails(), failedStep: EConomicLogType.Booking, retryable: true);
                // The draft is gone, so a booked invoice with the order number and the stored
                // total is looked for. A match is linked; no match means the draft was deleted.
                var foundBooked = await FindCreatedInvoiceAsync(record, order, connection,
                    order.CustomOrderNumber, record.InvoiceTotal);
                if (foundBooked.StopRun)
                    return await PostponeAsync(record, order, settings, foundBooked.Error, foundBooked.RetryAtUtc);
                if (!string.IsNullOrEmpty(foundBooked.Error))
                    return await FailUploadAsync(record, order, settings,
                        $"eConomic reference for order {order.CustomOrderNumber} could not be clarified: {foundBooked.Error}",
                        foundBooked.Details, failedStep: EConomicLogType.Booking, retryable: true);
                if (foundBooked.Booked != null)
                    return await LinkUploadedAsync(record, order, settings, connection, booked: foundBooked.Booked);
                return await MarkDraftDeletedAsync(record, order, settings);
            }
            // Reaching here with a blocker means UncertainSinceUtc is set, because a blocked
            // record with no draft and no uncertain send returned earlier. The possible remote
            // invoice is settled instead of being ignored.
            if (blocker != null)
                return await SkipUncertainRecordAsync(record, order, settings, connection, blocker);
            var lists = await GetListsAsync(settings, order.StoreId);
            // Partial list errors are accepted. The run is postponed only when the payment terms
            // could not be loaded at all.
            if (lists.Errors.Any() && !lists.PaymentTerms.Any())
            {
                var message = $"Could not load the agreement I use: {string.Join(" | ", lists.Errors.Distinct())}";
                return await PostponeAsync(record, order, settings, message);
            }
            var prepared = await _documentBuilder.BuildAsync(order, settings, store, lists);
            if (!string.IsNullOrEmpty(prepared.Error))
                return await FailUploadAsync(record, order, settings, prepared.Error,
                    failedStep: prepared.FailedStep, retryable: prepared.Retryable, sku: prepared.Sku);
            // The search runs only when an earlier send may have reached eConomic, either an
            // uncertain send or any earlier attempt. This keeps a second draft from being created
            // for the same order.
            if (record.UncertainSinceUtc != null || record.Attempts > 0)
            {
                var existing = await FindCreatedInvoiceAsync(record, order, connection,
                    prepared.OtherReference, prepared.ExpectedTotal);
                if (existing.StopRun)
                    return await PostponeAsync(record, order, settings, existing.Error, existing.RetryAtUtc);
                if (!string.IsNullOrEmpty(existing.Error))
                    return await FailUploadAsync(record, order, settings,
                        $"eConomic reference for order {order.CustomOrderNumber} could not be clarified: {existing.Error}",
                        existing.Details, failedStep: EConomicLogType.OrderUpload, retryable: true);
                var warnings = string.IsNullOrEmpty(existing.Warning)
                    ? null
                    : new List<string> { existing.Warning };
                if (existing.Booked != null)
                    return await LinkUploadedAsync(record, order, settings, connection, booked: existing.Booked,
                        warnings: warnings);
                // A matching draft is adopted and saved before booking, so a failure while booking
                // still leaves the number on the record.
                if (existing.Draft != null)
                {
                    // The request reached eConomic, so the number gets kept.
                    record.DraftInvoiceNumber = existing.Draft.DraftInvoiceNumber;
                    record.InvoiceStatus = EConomicDefaults.StatusDraft;
                    record.InvoiceTotal = existing.Draft.GrossAmount ?? prepared.ExpectedTotal;
                    record.AgreementNumber = connection.AgreementNumber;
                    record.UncertainSinceUtc = null;
                    await _orderSyncService.UpdateAsync(record);
                    // With a warning about the match, the draft is linked without booking and the
                    // warning is reported as the error.
                    if (settings.BookInvoices && string.IsNullOrEmpty(existing.Warning))
                        return await BookDraftAsync(record, order, settings, connection, existing.Draft, warnings);
                    return await LinkUploadedAsync(record, order, settings, connection, existing.Draft,
                        warnings: warnings, alreadyExisted: !settings.BookInvoices || !string.IsNullOrEmpty(existing.Warning),
                        error: existing.Warning);
                }
            }
            var customer = await GetOrCreateCustomerAsync(settings, order, connection, lists, prepared);
            if (customer.StopRun)
                return await PostponeAsync(record, order, settings, customer.Error, customer.RetryAtUtc);
            if (customer.CustomerNumber <= 0)
                return await FailUploadAsync(record, order, settings,
                    $"Could not create or locate the customer in eConomic: {customer.Error}", customer.Details,
                    failedStep: EConomicLogType.Customer, retryable: true);
            prepared.Invoice.Customer = new EConomicCustomerReference { CustomerNumber = customer.CustomerNumber };
            // The layout is chosen in this order: the one the builder set, the one returned with
            // the customer, the customer's layout in eConomic, the first layout of the agreement.
            // If none of them is positive, the upload fails without retry.
            if (prepared.Invoice.Layout == null)
            {
                var layoutNumber = customer.LayoutNumber > 0 ? customer.LayoutNumber : 0;
                if (layoutNumber <= 0)
                    layoutNumber = await GetCustomerLayoutNumberAsync(connection, customer.CustomerNumber);
                if (layoutNumber <= 0)
                    layoutNumber = lists.Layouts.FirstOrDefault()?.LayoutNumber ?? 0;
                if (layoutNumber <= 0)
                    return await FailUploadAsync(record, order, settings, "eConomic has no invoice layout available.",
                        failedStep: EConomicLogType.OrderUpload, retryable: false);
                prepared.Invoice.Layout = new EConomicLayoutReference { LayoutNumber = layoutNumber };
            }
            // This rewrites the product numbers on the invoice lines and adds fallback warnings to
            // prepared.Warnings, which are copied into the result below.
            await ResolveProductsAsync(prepared, settings, connection, order);
            // The key is kept across retries, so a repeated send for the same order carries the
            // same key. It is reset only when the request never reached the server.
            record.IdempotencyKey ??= NewIdempotencyKey("order", order.Id);
            // The record is marked uncertain and saved before the request. If the response is lost
            // or the process stops, the next call sees UncertainSinceUtc and searches eConomic
            // before creating another draft.
            record.UncertainSinceUtc = DateTime.UtcNow;
            record.AgreementNumber = connection.AgreementNumber;
            await _orderSyncService.UpdateAsync(record);
            var response = await _apiClient.CreateDraftInvoiceAsync(connection, prepared.Invoice, record.IdempotencyKey);
            // A success without a positive draft number is not trusted. It falls through to the
            // failure path as "no response".
            if (response.IsSuccess && response.Data?.DraftInvoiceNumber > 0)
            {
                var warnings = new List<string>(prepared.Warnings);
                var details = new List<string> { response.FormatDetails() };
                if (response.IsResultFromCache)
                    warnings.Add("eConomic returned a result that was already computed for this request");
                // The draft is recorded and the uncertainty cleared before the total check, so
                // later failures still leave the draft number stored.
                record.DraftInvoiceNumber = response.Data.DraftInvoiceNumber;
                record.InvoiceStatus = EConomicDefaults.StatusDraft;
                record.InvoiceTotal = response.Data.GrossAmount ?? prepared.ExpectedTotal;
                record.VatZoneNumber = prepared.VatZoneNumber;
                record.CustomerNumber = customer.CustomerNumber;
                record.CurrencyCode = prepared.Invoice.Currency;
                // The first upload time is kept on later uploads.
                record.UploadedOnUtc ??= DateTime.UtcNow;
                record.UncertainSinceUtc = null;
                await _orderSyncService.UpdateAsync(record);
                var unitNumber = EConomicInvoiceBuilder.ResolveUnitNumber(settings, lists);
                var check = await EnsureTotalMatchAsync(connection, prepared, response.Data, unitNumber, settings);
                if (!string.IsNullOrEmpty(check.Warning))
                    warnings.Add(check.Warning);
                if (!string.IsNullOrEmpty(check.Details))
                    details.Add(check.Details);
                // The result carries the gross total that the check returned, not the one from the
                // create response.
                response.Data.GrossAmount = check.Gross;
                // When the totals differ, the draft is linked but not booked, and the note becomes
                // the reported error.
                if (!check.Match)
                {
                    var messageNote = $"eConomic added to the invoice {check.Gross:0.00}, " +
                                      $"expected {prepared.ExpectedTotal:0.00} for draft {record.DraftInvoiceNumber} | " +
                                      $"The difference could come from automatically added VAT rates for zone {prepared.VatZoneNumber}.";
                    return await LinkUploadedAsync(record, order, settings, connection, response.Data,
                        null, warnings, details, false, messageNote);
                }
                if (!settings.BookInvoices)
                    return await LinkUploadedAsync(record, order, settings, connection, response.Data,
                        null, warnings, details, false, null);
                return await BookDraftAsync(record, order, settings, connection, response.Data, warnings, details);
            }
            // Uncertain or successful responses may have created a draft, so the uncertainty and
            // key are kept for the search on the next call. Otherwise both are cleared so the next
            // try starts fresh.
            var reachedServer = response.IsUncertain || response.IsSuccess;
            if (!reachedServer)
            {
                record.UncertainSinceUtc = null;
                record.IdempotencyKey = null;
            }
            if (response.IsConnectionProblem)
                return await PostponeAsync(record, order, settings, response.Error, response.RetryAtUtc);
            // The cached customer number for this lookup is dropped, so the next attempt resolves
            // the customer again.
            if (!string.IsNullOrEmpty(customer.CacheKey))
                await _staticCacheManager.RemoveAsync(
                    EConomicCacheKeys.CustomerNumberCacheKey,
                    EConomicHttpClient.GetAgreementKey(connection),
                    customer.CacheKey);
            // For example, a success with no draft number gives "no response - eConomic might have
            // accepted the request and the plugin does not know the number of the created draft".
            var error = !response.IsSuccess ? response.Error ?? "result is unclear" : "no response";
            if (reachedServer)
                error += " - eConomic might have accepted the request and the plugin does not know the number of the created draft";
            else if (response.IsValidationError && error.Contains("once", StringComparison.InvariantCultureIgnoreCase))
                error += " - the plugin will search for the draft before trying again";
            // Validation errors are not retried; other errors are.
            return await FailUploadAsync(record, order, settings, error,
                response.FormatDetails(), failedStep: EConomicLogType.OrderUpload, retryable: !response.IsValidationError);
        }
    }
}
