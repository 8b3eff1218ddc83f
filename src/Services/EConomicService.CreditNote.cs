/*
 * Turns a refund sync row into a credit note in e-conomic against the order's booked invoice. It
 * first reads the booked invoice and refreshes the stored remainder. For a void refund it works
 * out what can still be credited after earlier credit notes, and it skips the refund when nothing
 * is left or the unpaid invoice is already partly paid. When the refund was tried before or an
 * earlier call is uncertain, FindCreatedCreditNoteAsync is asked first, so an existing booked note
 * or draft is reused instead of creating a second one. A new draft is created with a stored
 * idempotency key, and a small gross difference is corrected with a rounding line before
 * ProcessRefundAsync continues.
 */
using System.Linq;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

public partial class EConomicService : IEConomicService
{
    #region Credit note creation

    /// <summary>
    /// Creates the credit note draft for a refund against the booked invoice of the order
    /// (idempotency-aware, resuming an earlier uncertain attempt), corrects small amount
    /// differences with a rounding line and books it. Returns <c>(true, false)</c> on success,
    /// <c>(false, false)</c> on failure, <c>(null, false)</c> when the refund was skipped, or
    /// <c>(null, true)</c> when the refund was postponed.
    /// </summary>
    private async Task<(bool? Outcome, bool Deferred)> CreateCreditNoteAsync(EConomicRefundSync refund, EConomicOrderSync record, Order order,
        IList<EConomicRefundSync> orderRefunds, EConomicIntegrationSettings settings, EConomicConnection connection)
    {
        // The record must carry a booked invoice number; on a null value, Value throws
        // InvalidOperationException.
        var invoiceResult = await _apiClient.GetBookedInvoiceAsync(connection, record.BookedInvoiceNumber!.Value);
        var bookedInvoice = invoiceResult.Data;

        if (!invoiceResult.IsSuccess || bookedInvoice == null)
        {
            // A connection problem postpones the refund and returns Deferred true, so it is not
            // counted as a failure.
            if (invoiceResult.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, invoiceResult.Error, invoiceResult.RetryAtUtc);
                return (null, true);
            }

            await FailRefundAsync(refund, order, settings, $"{record.BookedInvoiceNumber}{invoiceResult.Error}", invoiceResult.FormatDetails(), true);
            return (false, false);
        }

        // The remainder is refreshed from e-conomic; when e-conomic reports none, the stored value
        // is kept.
        record.Remainder = bookedInvoice.Remainder ?? record.Remainder;
        await _orderSyncService.UpdateAsync(record);

        decimal? creditAmount = null;
        if (refund.RefundType == EConomicRefundType.Void)
        {
            var invoiceTotal = bookedInvoice.GrossAmount ?? record.InvoiceTotal;
            // Adds up the amounts of the order's other refunds that have a credit note not marked
            // Deleted; this refund is left out by its Id.
            var refundedBefore = orderRefunds
                .Where(item => item.Id != refund.Id && item.HasCreditNote && item.CreditNoteStatus != "Deleted")
                .Sum(item => item.Amount);

            if (refundedBefore > 0)
            {
                // Example: invoice total 1000 and earlier credits of 300 give creditAmount 700,
                // which is stored on the refund; earlier credits of 1000 give 0, and the refund is
                // skipped.
                creditAmount = EConomicInvoiceBuilder.Round2(invoiceTotal - refundedBefore);
                if (creditAmount <= 0)
                {
                    await SkipRefundAsync(refund, order, settings, $"{record.BookedInvoiceNumber}");
                    return (null, false);
                }

                // When nothing was credited before, creditAmount stays null and the builder
                // receives null.
                refund.Amount = creditAmount.Value;
            }

            // Example: open amount 700, an unpaid order and a remainder of 500 means 500 is below
            // 699.95, so the refund is skipped as partly paid; a remainder of 699.97 lets it
            // through.
            var openAmount = invoiceTotal - refundedBefore;
            if (!EConomicInvoiceBuilder.IsPaid(order)
                && bookedInvoice.Remainder is { } remainder
                && remainder > 0 && remainder < openAmount - 0.05m)
            {
                await SkipRefundAsync(refund, order, settings, $"{record.BookedInvoiceNumber}{remainder}{openAmount}");
                return (null, false);
            }
        }

        var lists = await GetListsAsync(settings, refund.StoreId);
        var documentLanguage = await _documentBuilder.GetDocumentLanguageAsync(order, settings);
        // The sequence comes from this refund's position among the order's refunds and is handed
        // to the builder.
        var sequence = GetRefundSequence(refund, orderRefunds);
        var (creditNote, expectedGross, _) = _documentBuilder.BuildCreditNote(order, settings, bookedInvoice, refund, sequence, creditAmount, lists, documentLanguage);

        // A draft missing its customer, VAT zone, layout or payment terms fails with retryable set
        // to false, before any call to e-conomic.
        if (creditNote.Customer == null || creditNote.Recipient?.VatZone == null || creditNote.Layout == null || creditNote.PaymentTerms == null)
        {
            await FailRefundAsync(refund, order, settings, "", null, false);
            return (false, false);
        }

        // The Other reference from the built draft is used to find notes created by earlier
        // attempts, and it is passed on to ProcessRefundAsync.
        var reference = creditNote.References.Other;
        var logs = new List<string>();
        string? warning = null;

        // A previous attempt may already have created (or booked) the credit note.
        if (refund.UncertainSinceUtc.HasValue || refund.Attempts > 0)
        {
            // The lookup matches on the reference and the expected gross; StopRun postpones the
            // refund, while an error fails it as retryable.
            var lookup = await FindCreatedCreditNoteAsync(refund, connection, reference, expectedGross);
            if (lookup.StopRun)
            {
                await PostponeRefundAsync(refund, settings, lookup.Error, lookup.RetryAtUtc);
                return (null, true);
            }

            if (!string.IsNullOrEmpty(lookup.Error))
            {
                await FailRefundAsync(refund, order, settings, lookup.Error, lookup.Details, true);
                return (false, false);
            }

            warning = lookup.Warning;
            refund.AgreementNumber = connection.AgreementNumber;

            // An already booked note is adopted: its numbers are applied and the refund is
            // finished and completed without creating a new draft.
            if (lookup.Booked != null)
            {
                ApplyBookedCreditNote(refund, lookup.Booked);
                await FinishRefundAsync(refund, record, settings);
                await CompleteRefundAsync(refund, settings, $"{DescribeRefund(refund, order)}{GetCreditNoteName(refund)}", null, warning, null);
                return (true, false);
            }

            if (lookup.Draft != null)
            {
                // An existing draft is adopted and the uncertainty is cleared, then processing
                // goes on as if the draft had just been created.
                refund.CreditNoteDraftNumber = lookup.Draft.DraftInvoiceNumber;
                refund.CreditNoteStatus = "";
                refund.UncertainSinceUtc = null;
                await _orderSyncService.UpdateRefundAsync(refund);
                return await ProcessRefundAsync(refund, order, settings, record, logs, warning, connection, reference);
            }
        }

        // The ??= keeps the same key across attempts, so a retry repeats the earlier request; the
        // uncertainty time is saved before the call, so a failure after the request leaves the row
        // marked for a lookup on the next run.
        refund.IdempotencyKey ??= NewIdempotencyKey("", refund.Id);
        refund.UncertainSinceUtc = DateTime.UtcNow;
        refund.AgreementNumber = connection.AgreementNumber;
        await _orderSyncService.UpdateRefundAsync(refund);

        var createResult = await _apiClient.CreateDraftInvoiceAsync(connection, creditNote, refund.IdempotencyKey);
        logs.Add(createResult.FormatDetails());

        // A success without a positive draft number is also handled as a failure.
        if (!createResult.IsSuccess || createResult.Data?.DraftInvoiceNumber is not > 0)
        {
            // The outcome counts as uncertain when the API says so, or when it succeeded without a
            // number; only then are the key and timestamp kept, so a definite failure gets a new
            // key next time.
            var uncertain = createResult.IsUncertain || createResult.IsSuccess;
            if (!uncertain)
            {
                refund.UncertainSinceUtc = null;
                refund.IdempotencyKey = null;
            }

            if (createResult.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, createResult.Error, createResult.RetryAtUtc);
                return (null, true);
            }

            var error = createResult.IsSuccess ? "" : createResult.Error ?? "";
            // Validation errors are not retryable; the collected API details are joined with blank
            // lines.
            await FailRefundAsync(refund, order, settings, error, string.Join(Environment.NewLine + Environment.NewLine, logs), !createResult.IsValidationError);
            return (false, false);
        }

        // The draft number is saved and the uncertainty cleared before the gross check, so a later
        // failure does not lead to a second create.
        refund.CreditNoteDraftNumber = createResult.Data.DraftInvoiceNumber;
        refund.CreditNoteStatus = "";
        refund.UncertainSinceUtc = null;
        await _orderSyncService.UpdateRefundAsync(refund);

        var draftGross = createResult.Data.GrossAmount.GetValueOrDefault();
        // Example: expected 700.00 and a draft gross of 699.98 give a difference of 0.02, which is
        // compared with RoundingTolerance and then with MaxAdjustment.
        var difference = expectedGross - draftGross;
        if (Math.Abs(difference) > EConomicDefaults.RoundingTolerance)
        {
            string? mismatch = $"{draftGross}{refund.CreditNoteDraftNumber}{expectedGross}";

            // Small differences are corrected with a rounding line on the draft.
            if (Math.Abs(difference) <= EConomicDefaults.MaxAdjustment)
            {
                var unitNumber = EConomicInvoiceBuilder.ResolveUnitNumber(settings, lists);
                // The line has quantity 1 and a unit price equal to the difference, so a positive
                // difference raises the draft's gross by that amount.
                var roundingLine = new EConomicInvoiceLine
                {
                    Description = EConomicDocumentTexts.Get(documentLanguage, ""),
                    Quantity = 1m,
                    UnitNetPrice = difference,
                    DiscountPercentage = 0m
                };
                roundingLine.Unit = unitNumber <= 0 ? null : new EConomicUnitReference { UnitNumber = unitNumber };
                roundingLine.Product = new EConomicProductReference
                {
                    ProductNumber = string.IsNullOrWhiteSpace(settings.ProductNumberRounding) ? "" : settings.ProductNumberRounding.Trim()
                };
                creditNote.Lines.Add(roundingLine);
                // Lines are renumbered after the rounding line is appended, so it gets the next
                // line number.
                EConomicInvoiceBuilder.NumberLines(creditNote.Lines);

                var updateResult = await _apiClient.UpdateDraftInvoiceAsync(connection, refund.CreditNoteDraftNumber.Value, creditNote);
                logs.Add(updateResult.FormatDetails());

                // When the update returns no gross, the original draft gross is compared again, so
                // the mismatch remains.
                if (updateResult.IsSuccess && Math.Abs(expectedGross - (updateResult.Data?.GrossAmount ?? draftGross)) <= EConomicDefaults.RoundingTolerance)
                {
                    warning = $"{draftGross}{expectedGross}";
                    mismatch = null;
                }
            }

            // On an unresolved mismatch, the refund is finished and logged at Error level, and
            // ProcessRefundAsync is not called, so the draft is left unbooked.
            if (mismatch != null)
            {
                await FinishRefundAsync(refund, record, settings);
                await CompleteRefundAsync(refund, settings, $"{DescribeRefund(refund, order)}{GetCreditNoteName(refund)}",
                    string.Join(Environment.NewLine + Environment.NewLine, logs), mismatch, EConomicLogLevel.Error);
                return (true, false);
            }
        }

        // Reached when the gross matched or was corrected; any rounding warning is carried along
        // into ProcessRefundAsync.
        return await ProcessRefundAsync(refund, order, settings, record, logs, warning, connection, reference);
    }
    #endregion
}
