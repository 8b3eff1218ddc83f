/*
 * Tests the plug-in's refund export from start to finish: each test places orders through the
 * host, marks them paid, refunds or cancels them through admin actions, runs the export, and
 * checks two things: the refund and sync records, and the booked credit notes and drafts in the
 * e-conomic state read by StandInStateAsync. Each test gets a settings snapshot from ConnectAsync
 * and restores it in a finally block, because the tests share one host fixture and change settings
 * such as BookInvoices or MaxUploadAttempts. Most tests start from PlaceExportedOrderAsync, which
 * gives an order of 1,250.00 whose invoice is already uploaded. They then alternate host actions
 * with RunAsync, which fails the test on any run error. Credit notes are matched by their other
 * reference, the custom order number plus a dash and a sequence, and sorted by booked number.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.EConomicIntegration;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace EConomicIntegration.Tests;

/// <summary>
/// Refunds, credit notes and cancelled orders: orders placed, paid, refunded and cancelled through the host,
/// exported by the plug-in's run against the e-conomic stand-in.
/// </summary>
[Collection("host")]
public class RefundTests(HostFixture host)
{
    #region Jobs

    /// <summary>
    /// The 250.00 refund follows the invoice split: the 25 % line is 1,000.00 of 1,250.00, so it
    /// takes 200.00 gross, which is 160.00 net plus 40.00 VAT. The remaining 50.00 goes on the line
    /// without VAT, and -160 - 50 - 40 = -250.
    /// </summary>
    [Fact]
    public async Task Partial_refund_then_the_rest_give_booked_credit_notes_with_the_invoice_vat_split_summing_to_the_total()
    {
        // The snapshot is taken before any change, so the finally block can put every store's
        // settings back even when an assertion fails.
        var snapshot = await ConnectAsync();
        try
        {
            var order = await PlaceExportedOrderAsync();

            await host.RefundAsync(order.Id, 250m);
            var run = await RunAsync();
            // RefundsCreated is read from this run's result only, so the second run below also
            // expects exactly one.
            Assert.Equal(1, run.RefundsCreated);

            var first = Assert.Single(await CreditNotesAsync(order));
            // The first refund of an order takes the custom order number with the suffix -1, and
            // each later refund takes the next number.
            Assert.Equal($"{order.CustomOrderNumber}-1", first["references"]!["other"]!.GetValue<string>());
            Assert.Equal(-250m, first["grossAmount"]!.GetValue<decimal>());
            //the invoice is 1,000.00 at 25 % and 250.00 without VAT: the credit keeps that split
            Assert.Equal(-40m, first["vatAmount"]!.GetValue<decimal>());
            Assert.Equal(new[] { -160m, -50m }, first["lines"]!.AsArray().Select(line => line!["totalNetAmount"]!.GetValue<decimal>()));

            // A null amount refunds what is left, here 1,000.00. The refund types asserted below
            // show it is still recorded as Partial because it follows an earlier partial refund.
            await host.RefundAsync(order.Id, null);
            Assert.Equal(1, (await RunAsync()).RefundsCreated);

            var creditNotes = await CreditNotesAsync(order);
            Assert.Equal(new[] { $"{order.CustomOrderNumber}-1", $"{order.CustomOrderNumber}-2" },
                creditNotes.Select(note => note["references"]!["other"]!.GetValue<string>()));
            // The two credit notes together must equal minus the order total: -250 + -1,000 =
            // -1,250.
            Assert.Equal(-order.OrderTotal, creditNotes.Sum(note => note["grossAmount"]!.GetValue<decimal>()));

            var refunds = await host.RefundRecordsAsync(order.Id);
            Assert.All(refunds, refund => Assert.Equal((EConomicRefundType.Partial, EConomicRefundStatus.Created),
                (refund.RefundType, refund.Status)));
            Assert.All(refunds, refund => Assert.NotNull(refund.CreditNoteBookedNumber));
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    /// <summary>
    /// Cancelling credits a booked invoice with a credit note of every line. With BookInvoices off,
    /// the order only has a draft, and cancelling deletes that draft instead of crediting it.
    /// </summary>
    [Fact]
    public async Task A_cancelled_order_is_voided_by_a_full_credit_note_and_an_unbooked_draft_is_deleted()
    {
        var snapshot = await ConnectAsync();
        try
        {
            var booked = await PlaceExportedOrderAsync();
            // The run picks up this cancel because ConnectAsync turned VoidCancelledOrders on.
            await host.PostAsync($"/Admin/Order/Cancel/{booked.Id}");
            await RunAsync();

            var voidNote = Assert.Single(await CreditNotesAsync(booked));
            Assert.Equal(-booked.OrderTotal, voidNote["grossAmount"]!.GetValue<decimal>());
            // Each order line has quantity 1, so crediting a whole line shows quantity -1.
            Assert.All(voidNote["lines"]!.AsArray(), line => Assert.Equal(-1m, line!["quantity"]!.GetValue<decimal>()));
            Assert.Equal(EConomicRefundType.Void, Assert.Single(await host.RefundRecordsAsync(booked.Id)).RefundType);
            Assert.Equal(EConomicSyncStatus.Voided, (await host.SyncRecordAsync(booked.Id)).Status);

            // From here on, an exported order's invoice stays a draft, and its sync record carries
            // a draft number.
            await host.SaveSettingsAsync(settings => settings.BookInvoices = false);
            var draft = await PlaceExportedOrderAsync();
            var draftNumber = (await host.SyncRecordAsync(draft.Id)).DraftInvoiceNumber;
            // The draft must be in the drafts list before the cancel, so the DoesNotContain check
            // afterwards proves the run deleted it.
            Assert.Contains(draftNumber, (await host.StandInStateAsync())["drafts"]!.AsArray().Select(item => item!["draftInvoiceNumber"]!.GetValue<int?>()));

            await host.PostAsync($"/Admin/Order/Cancel/{draft.Id}");
            await RunAsync();

            Assert.DoesNotContain(draftNumber, (await host.StandInStateAsync())["drafts"]!.AsArray().Select(item => item!["draftInvoiceNumber"]!.GetValue<int?>()));
            // Deleting the draft still yields a refund record, marked DraftDeleted with status
            // Created, and the order's invoice status becomes the deleted status.
            var deleted = Assert.Single(await host.RefundRecordsAsync(draft.Id));
            Assert.True(deleted.DraftDeleted);
            Assert.Equal(EConomicRefundStatus.Created, deleted.Status);
            Assert.Equal(EConomicDefaults.StatusDeleted, (await host.SyncRecordAsync(draft.Id)).InvoiceStatus);
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    /// <summary>
    /// A refund of an order that was never uploaded is recorded as Skipped with a fixed reason.
    /// Once the order is exported by hand, SendRefundManuallyAsync sends the refund, and its credit
    /// note PDF can be fetched.
    /// </summary>
    [Fact]
    public async Task A_refund_of_an_order_never_exported_is_skipped_with_its_reason_and_is_sent_by_hand_once_the_order_is()
    {
        var snapshot = await ConnectAsync();
        try
        {
            //the order is older than the export start, so neither its payment nor the run exports it
            await host.SaveSettingsAsync(settings => settings.ExportFromDateUtc = DateTime.UtcNow.AddDays(1));
            var order = await PlaceOrderAsync();
            await host.PostAsync($"/Admin/Order/MarkAsPaid/{order.Id}");
            await host.RefundAsync(order.Id, 100m);
            // The run records the refund but has no uploaded invoice to credit.
            await RunAsync();

            var refund = Assert.Single(await host.RefundRecordsAsync(order.Id));
            Assert.Equal(EConomicRefundStatus.Skipped, refund.Status);
            Assert.Equal("The original order has not been uploaded to e-conomic.", refund.LastError);

            // Moving the export start back lets ExportOrderManuallyAsync upload the order, which
            // must report Uploaded before the refund is sent.
            await host.SaveSettingsAsync(settings => settings.ExportFromDateUtc = DateTime.UtcNow.AddDays(-1));
            using var scope = host.Scope();
            var service = host.Get<IEConomicService>(scope);
            Assert.Equal(EConomicUploadResult.UploadOutcome.Uploaded, (await service.ExportOrderManuallyAsync(order.Id)).Result.Outcome);

            // A null message means success, and sent is the refund record after the call, carrying
            // the booked credit note number.
            var (sent, message) = await service.SendRefundManuallyAsync(refund.Id);
            Assert.Null(message);
            Assert.NotNull(sent.CreditNoteBookedNumber);
            Assert.Equal(-100m, Assert.Single(await CreditNotesAsync(order))["grossAmount"]!.GetValue<decimal>());

            var (pdf, fileName, error) = await service.GetCreditNotePdfAsync(refund.Id);
            Assert.Null(error);
            Assert.Contains(sent.CreditNoteBookedNumber.ToString(), fileName);
            // The file must begin with the four bytes %PDF, and its name must contain the booked
            // credit note number.
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    #endregion

    #region Rules

    /// <summary>
    /// A refund of everything on a fresh order is Full, while a later cancel after partial refunds
    /// is a Void that credits only what is not yet credited.
    /// </summary>
    [Fact]
    public async Task A_full_refund_credits_the_invoice_lines_while_a_void_after_a_partial_refund_credits_only_the_rest()
    {
        var snapshot = await ConnectAsync();
        try
        {
            var full = await PlaceExportedOrderAsync();
            await host.RefundAsync(full.Id, null);
            await RunAsync();
            Assert.Equal(EConomicRefundType.Full, Assert.Single(await host.RefundRecordsAsync(full.Id)).RefundType);
            var fullNote = Assert.Single(await CreditNotesAsync(full));
            // A first full refund credits each invoice line at its whole net amount: 1,000.00
            // gross at 25 % is 800.00 net, and the other line is 250.00 without VAT.
            Assert.Equal(new[] { -800m, -250m }, fullNote["lines"]!.AsArray().Select(line => line!["totalNetAmount"]!.GetValue<decimal>()));

            //a credit note draft deleted in e-conomic credits nothing, so the void still covers its amount
            await host.SaveSettingsAsync(settings => settings.BookCreditNotes = false);
            var order = await PlaceExportedOrderAsync();
            await host.RefundAsync(order.Id, 100m);
            await RunAsync();
            // With BookCreditNotes off, the 100.00 refund stays a draft, and its number is kept so
            // the HTTP client below can delete it.
            var deletedDraft = Assert.Single(await host.RefundRecordsAsync(order.Id)).CreditNoteDraftNumber!.Value;
            using (var scope = host.Scope())
            {
                var settings = await host.LoadSettingsAsync(order.StoreId);
                // The connection is built from the settings of the order's store, so the delete
                // goes to the same agreement the run used.
                var connection = host.Get<IEConomicService>(scope).CreateConnection(settings, order.StoreId);
                Assert.True((await host.Get<EConomicHttpClient>(scope).DeleteDraftInvoiceAsync(connection, deletedDraft)).IsSuccess);
            }

            await host.SaveSettingsAsync(settings => settings.BookCreditNotes = true);
            // This 250.00 refund is booked as -2, and the cancel then voids the rest: 1,250 - 250
            // = 1,000, without the deleted 100.00 draft, giving -3 for -1,000.00.
            await host.RefundAsync(order.Id, 250m);
            await RunAsync();
            await host.PostAsync($"/Admin/Order/Cancel/{order.Id}");
            await RunAsync();

            var refunds = await host.RefundRecordsAsync(order.Id);
            // The first record's credit note status reads Deleted once a run has found its draft
            // gone.
            Assert.Equal("Deleted", refunds[0].CreditNoteStatus);
            Assert.Equal(new[] { EConomicRefundType.Partial, EConomicRefundType.Partial, EConomicRefundType.Void }, refunds.Select(refund => refund.RefundType));
            Assert.Equal(new[] { ($"{order.CustomOrderNumber}-2", -250m), ($"{order.CustomOrderNumber}-3", -1000m) },
                (await CreditNotesAsync(order)).Select(note => (note["references"]!["other"]!.GetValue<string>(), note["grossAmount"]!.GetValue<decimal>())));
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    /// <summary>
    /// The record is reset to Failed with no credit note numbers and an UncertainSinceUtc time,
    /// while e-conomic still holds its credit note. The next run must report it as created with the
    /// original booked number and leave one credit note.
    /// </summary>
    [Fact]
    public async Task A_credit_note_made_by_an_attempt_whose_answer_was_lost_is_found_again_and_not_made_twice()
    {
        var snapshot = await ConnectAsync();
        try
        {
            var order = await PlaceExportedOrderAsync();
            await host.RefundAsync(order.Id, 300m);
            await RunAsync();
            // The booked number from the first run is kept to prove that the later run finds this
            // same credit note.
            var refund = Assert.Single(await host.RefundRecordsAsync(order.Id));
            var bookedNumber = refund.CreditNoteBookedNumber;

            //as if the answers never came back: e-conomic holds the credit note, the record does not know it
            await UpdateRefundAsync(refund.Id, lost =>
            {
                lost.CreditNoteDraftNumber = null;
                lost.CreditNoteBookedNumber = null;
                lost.Status = EConomicRefundStatus.Failed;
                lost.Attempts = 1;
                lost.UncertainSinceUtc = DateTime.UtcNow;
                // With no next attempt time set, the test expects the very next run to take the
                // record up.
                lost.NextAttemptOnUtc = null;
            });
            Assert.Equal(1, (await RunAsync()).RefundsCreated);

            refund = Assert.Single(await host.RefundRecordsAsync(order.Id));
            Assert.Equal((EConomicRefundStatus.Created, bookedNumber), (refund.Status, refund.CreditNoteBookedNumber));
            Assert.Single(await CreditNotesAsync(order));
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    /// <summary>
    /// With MaxUploadAttempts at 2, a refund whose invoice cannot be read fails once and waits for
    /// its next attempt time. On its second failing attempt it becomes Abandoned, with no next time
    /// and no credit note.
    /// </summary>
    [Fact]
    public async Task A_failing_credit_note_is_retried_later_and_abandoned_after_the_last_attempt()
    {
        var snapshot = await ConnectAsync();
        try
        {
            await host.SaveSettingsAsync(settings => settings.MaxUploadAttempts = 2);
            var order = await PlaceExportedOrderAsync();

            //the booked invoice can no longer be read from e-conomic
            using (var scope = host.Scope())
            {
                var syncService = host.Get<IEConomicOrderSyncService>(scope);
                var record = await syncService.GetByOrderIdAsync(order.Id);
                // Adding the order id keeps the replaced booked invoice number different for each
                // order.
                record.BookedInvoiceNumber = 990000 + order.Id;
                await syncService.UpdateAsync(record);
            }

            await host.RefundAsync(order.Id, 100m);
            // The failing attempt counts in this run's RefundsFailed, and the record keeps Failed
            // with one attempt and a future retry time.
            Assert.Equal(1, (await RunAsync()).RefundsFailed);
            var refund = Assert.Single(await host.RefundRecordsAsync(order.Id));
            Assert.Equal((EConomicRefundStatus.Failed, 1), (refund.Status, refund.Attempts));
            Assert.True(refund.NextAttemptOnUtc > DateTime.UtcNow);

            //not due yet: the next run leaves it alone
            Assert.Equal(0, (await RunAsync()).RefundsFailed);

            // Moving the next attempt into the past makes the record due for the following run,
            // its second and last allowed attempt.
            await UpdateRefundAsync(refund.Id, due => due.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1));
            Assert.Equal(1, (await RunAsync()).RefundsFailed);
            refund = Assert.Single(await host.RefundRecordsAsync(order.Id));
            Assert.Equal((EConomicRefundStatus.Abandoned, 2, (DateTime?)null), (refund.Status, refund.Attempts, refund.NextAttemptOnUtc));
            Assert.Empty(await CreditNotesAsync(order));
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    /// <summary>
    /// With SyncRefunds off, a refund leaves no record, so only the scheduled run can find it. The
    /// run records it as Abandoned, and after it is sent by hand and paid, the run reports its
    /// credit note as Paid.
    /// </summary>
    [Fact]
    public async Task The_scheduled_run_records_a_refund_no_event_reported_and_follows_credit_notes_to_paid_or_deleted()
    {
        var snapshot = await ConnectAsync();
        try
        {
            await host.SaveSettingsAsync(settings => settings.SyncRefunds = false);
            var order = await PlaceExportedOrderAsync();
            await host.RefundAsync(order.Id, 200m);
            Assert.Empty(await host.RefundRecordsAsync(order.Id));

            //the run leaves an order alone while it is being worked on (notes in the last minutes)
            await host.SaveSettingsAsync(settings => settings.SyncRefunds = true);
            // This first run with SyncRefunds on still leaves the order alone, because the order's
            // notes are only minutes old.
            await RunAsync();
            Assert.Empty(await host.RefundRecordsAsync(order.Id));
            using (var scope = host.Scope())
            {
                var notes = host.Get<IRepository<OrderNote>>(scope);
                foreach (var note in (await notes.GetAllAsync()).Where(note => note.OrderId == order.Id))
                {
                    // Thirty minutes back puts every note of the order outside the recent-activity
                    // window the run waits on.
                    note.CreatedOnUtc = DateTime.UtcNow.AddMinutes(-30);
                    await notes.UpdateAsync(note);
                }
            }
            await RunAsync();

            // The missed 200.00 is recorded as Abandoned, so it is not sent automatically, and its
            // LastError starts with the total refunded, formatted N2 in the current culture.
            var missed = Assert.Single(await host.RefundRecordsAsync(order.Id));
            Assert.Equal((EConomicRefundStatus.Abandoned, 200m), (missed.Status, missed.Amount));
            Assert.StartsWith($"nopCommerce refunded {200m:N2} in total", missed.LastError);
            Assert.Empty(await CreditNotesAsync(order));

            //the credit note is paid out in e-conomic: the run sees it
            using (var scope = host.Scope())
                Assert.Null((await host.Get<IEConomicService>(scope).SendRefundManuallyAsync(missed.Id)).Message);
            // Sending it by hand books the credit note, and a payment of -200.00 is registered
            // against its booked number for the next run to see.
            var creditNote = Assert.Single(await CreditNotesAsync(order))["bookedInvoiceNumber"]!.GetValue<int>();
            await host.RegisterPaymentInStandInAsync(creditNote, -200m);
            await RunAsync();
            Assert.Equal("Paid", Assert.Single(await host.RefundRecordsAsync(order.Id)).CreditNoteStatus);
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Connects all stores to the stand-in's agreement with cancelled orders voided; returns the settings as they were
    /// </summary>
    private Task<IDictionary<int, string>> ConnectAsync() =>
        host.ConnectAsync(settings => settings.VoidCancelledOrders = true);

    /// <summary>
    /// Places an order of 1,250.00: 1,000.00 with 25 % VAT and 250.00 without VAT
    /// </summary>
    private Task<Order> PlaceOrderAsync() =>
        host.PlaceOrderAsync("refund", items:
        [
            new("VARE-25", "Vare med moms", 1, 1000m, 25m),
            new("VARE-0", "Vare uden moms", 1, 250m, 0m)
        ]);

    /// <summary>
    /// Places and pays an order, and lets the run book its invoice (or leave its draft)
    /// </summary>
    private async Task<Order> PlaceExportedOrderAsync()
    {
        // Marking the order paid is what lets the run export it, and the Uploaded check stops the
        // test here if the export failed.
        var order = await PlaceOrderAsync();
        await host.PostAsync($"/Admin/Order/MarkAsPaid/{order.Id}");
        await RunAsync();
        Assert.Equal(EConomicSyncStatus.Uploaded, (await host.SyncRecordAsync(order.Id)).Status);
        // The order is loaded again after the run instead of returning the placed instance.
        return await host.OrderAsync(order.Id);
    }

    /// <summary>
    /// The export run, which must end without errors
    /// </summary>
    private async Task<EConomicRunResult> RunAsync()
    {
        // Any run error fails the calling test at once, so later assertions never check a run that
        // reported errors.
        var result = await host.RunExportAsync();
        Assert.Empty(result.Errors);
        return result;
    }

    /// <summary>
    /// Loads a refund record in its own scope, applies change and saves it, so tests can put a
    /// record into states the run would not reach by itself.
    /// </summary>
    private async Task UpdateRefundAsync(int refundId, Action<EConomicRefundSync> change)
    {
        using var scope = host.Scope();
        var syncService = host.Get<IEConomicOrderSyncService>(scope);
        var refund = await syncService.GetRefundByIdAsync(refundId);
        change(refund);
        await syncService.UpdateRefundAsync(refund);
    }

    /// <summary>
    /// The booked credit notes of an order in the stand-in, by their reference
    /// </summary>
    private async Task<IList<JsonNode>> CreditNotesAsync(Order order) =>
        (await host.StandInStateAsync())["booked"]!.AsArray()
            .Where(invoice => invoice!["references"]?["other"]?.GetValue<string>()?.StartsWith($"{order.CustomOrderNumber}-") == true)
            .OrderBy(invoice => invoice!["bookedInvoiceNumber"]!.GetValue<int>())
            .ToList();

    #endregion
}
