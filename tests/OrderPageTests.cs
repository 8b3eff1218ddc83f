/*
 * Drives the plug-in's admin pages over HTTP, then checks the outcome in the database, in the
 * state of the e-conomic process and in the returned HTML. Most tests call ConnectAsync for a
 * settings snapshot and restore it in a finally block, because every class shares one host and its
 * settings. Each order gets its own name prefix, so its customer e-mail is distinct. Cell, Href,
 * Row, LogRowIds and ButtonsAsync find elements by id with regular expressions. PostFormAsync
 * returns the page a post ends on, so one post can be chained after another. The Rules region
 * checks EConomicModelFactory directly and the buttons shown for chosen record states.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.EConomicIntegration;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Factories;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using static EConomicIntegration.Tests.PluginSteps;

namespace EConomicIntegration.Tests;

/// <summary>
/// The order page's e-conomic block and buttons, the order list's "queue selected", and the plug-in's lists of
/// synced orders and of the log, used through the host's pages as an admin would: forms posted with their
/// anti-forgery token and the session's cookies.
/// </summary>
[Collection("host")]
public class OrderPageTests(HostFixture host)
{
    #region Jobs

    [Fact]
    public async Task Export_now_books_an_order_that_was_not_exported_and_its_block_shows_the_invoice_and_downloads_its_pdf()
    {
        // The snapshot holds the settings from before this test; restoring it in finally keeps
        // this test's connection settings from leaking into later tests of the shared host.
        var snapshot = await host.ConnectAsync();
        try
        {
            var order = await host.PlaceOrderAsync("export-now");
            var page = await host.Http.GetStringAsync($"/Admin/Order/Edit/{order.Id}");
            // The order is placed but not paid, and the trigger is "order paid", so it has no sync
            // record yet.
            Assert.Contains("id=\"economic-no-record\"", page);

            // Posts the block's export form with its current fields and anti-forgery token; the
            // HTML returned is the page the post ends on, which the following asserts read.
            page = await host.PostFormAsync(page, "economic-export-now");

            var record = await host.SyncRecordAsync(order.Id);
            Assert.Equal(EConomicSyncStatus.Uploaded, record.Status);
            // Cross-checks the plug-in's record against the e-conomic process: the booked invoice
            // whose other reference equals the order's custom number must carry the same number.
            Assert.Equal(record.BookedInvoiceNumber, (await host.BookedInvoiceAsync(order))["bookedInvoiceNumber"]!.GetValue<int>());
            Assert.Equal(record.BookedInvoiceNumber.ToString(), Cell(page, "economic-booked-number"));
            // CupsAndPlate totals 2 × 125.00 + 99.95 = 349.95, shown as "349.95 DKK" under a
            // culture with a dot as decimal separator, since N2 formats in the current culture.
            Assert.Equal($"{order.OrderTotal:N2} DKK", Cell(page, "economic-total"));
            Assert.Contains("invoice/booked/view?bookedInvoiceNumber=" + record.BookedInvoiceNumber, Href(page, "economic-invoice-link"));
            using (var scope = host.Scope())
                Assert.Contains($"Log entries: {await host.Get<IEConomicLogService>(scope).CountByOrderAsync(order.Id)}<", page);

            // The link is fetched with the same client, so the request carries the session's
            // cookies.
            var pdf = await host.Http.GetAsync(Href(page, "economic-invoice-pdf"));
            Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
            Assert.Equal($"Invoice_{record.BookedInvoiceNumber}.pdf", pdf.Content.Headers.ContentDisposition!.FileName);
            // Reading the body as a string is enough to check the %PDF header at its start.
            Assert.StartsWith("%PDF", await pdf.Content.ReadAsStringAsync());
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    [Fact]
    public async Task Export_now_again_on_an_uploaded_draft_keeps_that_draft_and_creates_no_second_one()
    {
        // With BookInvoices off the export leaves the invoice as a draft, so the record gets a
        // draft number.
        var snapshot = await host.ConnectAsync(settings => settings.BookInvoices = false);
        try
        {
            var order = await host.PlaceOrderAsync("draft-again");
            var page = await host.PostFormAsync(await host.Http.GetStringAsync($"/Admin/Order/Edit/{order.Id}"), "economic-export-now");
            var draft = (await host.SyncRecordAsync(order.Id)).DraftInvoiceNumber;
            Assert.NotNull(draft);

            // Posts again from the page the first post returned, whose form fields and
            // anti-forgery token are still current.
            page = await host.PostFormAsync(page, "economic-export-now");

            Assert.Contains($"draft #{draft} is already in e-conomic.", page);
            Assert.Equal(draft, (await host.SyncRecordAsync(order.Id)).DraftInvoiceNumber);
            // Exactly one draft in the e-conomic process references this order's number, so the
            // second export created none.
            Assert.Single((await host.StandInStateAsync())["drafts"]!.AsArray(),
                item => item!["references"]?["other"]?.GetValue<string>() == order.CustomOrderNumber);
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    [Fact]
    public async Task Refresh_status_after_a_payment_registered_in_economic_shows_the_invoice_paid()
    {
        var snapshot = await host.ConnectAsync();
        try
        {
            var order = await PlaceExportedOrderAsync("refresh");
            var booked = (await host.SyncRecordAsync(order.Id)).BookedInvoiceNumber;
            // Pays the full order total on the booked invoice directly in the e-conomic process,
            // bypassing the plug-in, so only the refresh button can bring the change into the
            // record.
            await host.RegisterPaymentInStandInAsync(booked!.Value, order.OrderTotal);

            var page = await host.PostFormAsync(await host.Http.GetStringAsync($"/Admin/Order/Edit/{order.Id}"), "economic-refresh-status");

            var record = await host.SyncRecordAsync(order.Id);
            Assert.Equal(EConomicPaymentStatus.Paid, record.PaymentStatus);
            // A full payment leaves a remainder of 0, which the refresh writes to the record
            // together with Paid.
            Assert.Equal(0m, record.Remainder);
            Assert.Equal("Paid", Cell(page, "economic-payment-status"));
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    [Fact]
    public async Task Send_document_queues_the_invoice_email_again()
    {
        // Invoice e-mails are on, so the export itself can already queue one; the list taken
        // before the button press lets the test single out the e-mail the button adds.
        var snapshot = await host.ConnectAsync(settings => settings.SendInvoiceEmail = true);
        try
        {
            var order = await PlaceExportedOrderAsync("send-document");
            var emailsBefore = await EmailsToAsync(order);

            var page = await host.PostFormAsync(await host.Http.GetStringAsync($"/Admin/Order/Edit/{order.Id}"), "economic-send-document");

            Assert.Contains("The invoice document was sent.", page);
            // Except over the (Id, Attachment) pairs leaves only e-mails queued after the press;
            // Single fails if there are none or more than one.
            var email = Assert.Single((await EmailsToAsync(order)).Except(emailsBefore));
            Assert.Equal($"Invoice_{(await host.SyncRecordAsync(order.Id)).BookedInvoiceNumber}.pdf", email.Attachment);
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    [Fact]
    public async Task Send_on_a_pending_refund_creates_its_credit_note()
    {
        var snapshot = await host.ConnectAsync();
        try
        {
            var order = await PlaceExportedOrderAsync("refund-send");
            // A partial refund of 100.00 against the 349.95 order; with SyncRefunds on it yields
            // one refund record, still Pending.
            await host.RefundAsync(order.Id, 100m);
            var refund = Assert.Single(await host.RefundRecordsAsync(order.Id));
            Assert.Equal(EConomicRefundStatus.Pending, refund.Status);

            // Each refund has its own send form, whose id carries the refund record's id.
            var page = await host.PostFormAsync(await host.Http.GetStringAsync($"/Admin/Order/Edit/{order.Id}"), $"economic-refund-send-{refund.Id}");

            refund = Assert.Single(await host.RefundRecordsAsync(order.Id));
            Assert.Equal(EConomicRefundStatus.Created, refund.Status);
            Assert.NotNull(refund.CreditNoteBookedNumber);
            // Once the credit note is created, the refund's send form is no longer rendered.
            Assert.DoesNotContain($"economic-refund-send-{refund.Id}", page);
            var pdf = await host.Http.GetAsync(Href(page, $"economic-refund-pdf-{refund.Id}"));
            Assert.Equal($"CreditNote_{refund.CreditNoteBookedNumber}.pdf", pdf.Content.Headers.ContentDisposition!.FileName);

            //the store switched to another agreement: the old agreement's credit note is not fetched from the new one
            await host.SaveSettingsAsync(settings => settings.AgreementNumber = 7654321);
            // The refund record keeps the agreement number its credit note was made under; the PDF
            // link answers with a message naming both numbers instead of a PDF. The finally block
            // restores the agreement.
            Assert.Contains($"e-conomic agreement #{refund.AgreementNumber} does not match current agreement #7654321.",
                await host.Http.GetStringAsync(Href(page, $"economic-refund-pdf-{refund.Id}")));
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    [Fact]
    public async Task Queue_selected_on_the_order_list_queues_the_ticked_orders()
    {
        var snapshot = await host.ConnectAsync();
        try
        {
            var first = await host.PlaceOrderAsync("selected-1");
            var second = await host.PlaceOrderAsync("selected-2");
            // The list page is fetched only for its anti-forgery token; the endpoint is posted
            // directly with two selectedIds values, as ticking two rows would send.
            var list = await host.Http.GetStringAsync("/Admin/Order/List");

            var response = await host.Http.PostAsync("/Admin/EConomicOrder/QueueSelected", new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("selectedIds", first.Id.ToString()),
                new KeyValuePair<string, string>("selectedIds", second.Id.ToString()),
                new KeyValuePair<string, string>("__RequestVerificationToken", AntiForgeryToken(list))
            }));

            response.EnsureSuccessStatusCode();
            // Both orders are counted as queued and none as skipped, because neither had a record
            // yet.
            Assert.Contains("2 order(s) queued for e-conomic, 0 skipped.", await response.Content.ReadAsStringAsync());
            foreach (var order in new[] { first, second })
            {
                var record = await host.SyncRecordAsync(order.Id);
                // Queued orders get a Pending record marked as coming from a bulk action.
                Assert.Equal((EConomicSyncStatus.Pending, UploadSource.Bulk), (record.Status, record.LastSource));
            }
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    [Fact]
    public async Task The_synced_orders_list_finds_an_order_by_its_invoice_number_and_queue_missing_queues_the_range_s_orders_without_record()
    {
        var snapshot = await host.ConnectAsync();
        try
        {
            var exported = await PlaceExportedOrderAsync("list");
            var booked = (await host.SyncRecordAsync(exported.Id)).BookedInvoiceNumber;

            // The InvoiceText filter gets the booked number, and exactly one order link, the
            // exported order's, must appear on the list.
            var list = await host.Http.GetStringAsync($"/Admin/EConomicOrder/List?InvoiceText={booked}");
            Assert.Equal(new[] { exported.Id.ToString() }, Regex.Matches(list, "href=\"/Admin/Order/Edit/(\\d+)\"").Select(match => match.Groups[1].Value));

            //paid while the export was off: no record (in store 2, where no other test places orders)
            await host.SaveSettingsAsync(settings => settings.Enabled = false);
            var missing = await host.PlaceOrderAsync("list-missing", storeId: 2);
            // The order is marked paid while Enabled is false, so no record is made, which the
            // assertion below checks; Enabled is switched back on before the queue-missing post.
            await host.PostAsync($"/Admin/Order/MarkAsPaid/{missing.Id}");
            await host.SaveSettingsAsync(settings => settings.Enabled = true);
            Assert.Null(await host.SyncRecordAsync(missing.Id));

            // The range runs from yesterday to tomorrow by UTC date, so an order placed now falls
            // inside it at any time of day.
            var today = DateTime.UtcNow.Date;
            // Posts the list page's queue-missing form with the store and both dates replaced;
            // null means no button name is added to the fields.
            await host.PostFormAsync(list, "queue-missing", null,
                ("StoreId", "2"), ("MissingFrom", today.AddDays(-1).ToString("yyyy-MM-dd")), ("MissingTo", today.AddDays(1).ToString("yyyy-MM-dd")));

            var record = await host.SyncRecordAsync(missing.Id);
            Assert.Equal((EConomicSyncStatus.Pending, UploadSource.Bulk), (record.Status, record.LastSource));
            // The exported order already had a record, so queue-missing leaves its Uploaded status
            // as it was.
            Assert.Equal(EConomicSyncStatus.Uploaded, (await host.SyncRecordAsync(exported.Id)).Status);
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    [Fact]
    public async Task The_log_list_filters_by_order_and_level_deletes_one_entry_and_clears_the_rest()
    {
        // No settings are changed in this test, so there is no snapshot to restore.
        var order = await host.PlaceOrderAsync("log");
        using (var scope = host.Scope())
        {
            var log = host.Get<IRepository<EConomicLog>>(scope);
            // Two error entries and one success entry for the order, plus one error entry with
            // OrderId 0, so filtering by this order and Error must return exactly the first two.
            foreach (var (orderId, level) in new[] { (order.Id, EConomicLogLevel.Error), (order.Id, EConomicLogLevel.Error), (order.Id, EConomicLogLevel.Success), (0, EConomicLogLevel.Error) })
                await log.InsertAsync(new EConomicLog
                {
                    StoreId = 1, LogType = EConomicLogType.OrderUpload, LogLevel = level, OrderId = orderId,
                    Message = $"log-list entry {level}", CreatedOnUtc = DateTime.UtcNow
                });
        }

        // LogLevelId is sent as the integer value of the enum.
        var page = await host.Http.GetStringAsync($"/Admin/EConomicOrder/Log?OrderId={order.Id}&LogLevelId={(int)EConomicLogLevel.Error}");
        var ids = LogRowIds(page);
        Assert.Equal(2, ids.Count);
        // Each row must show the order's custom number after "#" and before "<"; Matches treats
        // the text as a pattern.
        Assert.All(ids, id => Assert.Matches($"#{order.CustomOrderNumber}<", Row(page, $"log-{id}")));

        // Deleting the first of the two rows leaves only the second on the still-filtered page.
        page = await host.PostFormAsync(page, $"log-delete-{ids[0]}");
        Assert.Equal(new[] { ids[1] }, LogRowIds(page));

        // Clear removes more than the filtered rows: SearchAsync with its default arguments then
        // finds no entry, so the entry without an order is gone as well.
        page = await host.PostFormAsync(page, "log-clear");
        Assert.Empty(LogRowIds(page));
        using (var scope = host.Scope())
            Assert.Empty(await host.Get<IEConomicLogService>(scope).SearchAsync());
    }

    #endregion

    #region Rules

    [Fact]
    public async Task The_factory_offers_the_booked_or_the_draft_pdf_and_a_refund_send_until_its_credit_note_is_created()
    {
        using var scope = host.Scope();
        // The factory is resolved straight from the container, so its rules are checked without
        // rendering a page or connecting.
        var factory = host.Get<EConomicModelFactory>(scope);

        async Task<(bool, bool)> PdfAsync(int? draft, int? booked, string status)
        {
            // The record is built in memory; only the draft number, booked number and invoice
            // status vary between the cases.
            var model = await factory.PrepareSyncModelAsync(new EConomicOrderSync
            {
                OrderId = 1, DraftInvoiceNumber = draft, BookedInvoiceNumber = booked, InvoiceStatus = status
            }, null, null, new List<EConomicRefundSync>());
            return (model.HasPdf, model.HasDraftPdf);
        }

        // Booked with a booked number offers only the booked PDF, Draft only the draft PDF, and
        // Deleted or no invoice at all offers neither.
        Assert.Equal((true, false), await PdfAsync(4, 10004, EConomicDefaults.StatusBooked));
        Assert.Equal((false, true), await PdfAsync(4, null, EConomicDefaults.StatusDraft));
        Assert.Equal((false, false), await PdfAsync(4, null, EConomicDefaults.StatusDeleted));
        Assert.Equal((false, false), await PdfAsync(null, null, null));

        // CanSend needs both a refund that is not yet Created and a true canSend flag: Pending or
        // Failed with true allow it, while Created, or any status with false, does not.
        async Task<bool> CanSendAsync(EConomicRefundStatus status, bool canSend) =>
            (await factory.PrepareRefundModelAsync(new EConomicRefundSync { Status = status, Amount = 10m }, canSend)).CanSend;

        Assert.True(await CanSendAsync(EConomicRefundStatus.Pending, true));
        Assert.True(await CanSendAsync(EConomicRefundStatus.Failed, true));
        Assert.False(await CanSendAsync(EConomicRefundStatus.Created, true));
        Assert.False(await CanSendAsync(EConomicRefundStatus.Pending, false));
    }

    [Fact]
    public async Task The_block_offers_the_buttons_its_record_and_order_allow_and_is_hidden_for_an_order_without_record_while_export_is_off()
    {
        var snapshot = await host.ConnectAsync();
        try
        {
            var booked = await host.PlaceOrderAsync("block-booked");
            // Records are written directly, so each order's block shows a chosen state without
            // running any export.
            await SaveRecordAsync(booked, record =>
            {
                record.Status = EConomicSyncStatus.Uploaded;
                (record.DraftInvoiceNumber, record.BookedInvoiceNumber, record.InvoiceStatus) = (90001, 990001, EConomicDefaults.StatusBooked);
            });
            var draft = await host.PlaceOrderAsync("block-draft");
            await SaveRecordAsync(draft, record =>
            {
                record.Status = EConomicSyncStatus.Uploaded;
                (record.DraftInvoiceNumber, record.InvoiceStatus) = (90002, EConomicDefaults.StatusDraft);
            });
            var voided = await host.PlaceOrderAsync("block-voided");
            await SaveRecordAsync(voided, record => record.Status = EConomicSyncStatus.Voided);
            var cancelled = await host.PlaceOrderAsync("block-cancelled");
            // This order is cancelled through the host and gets no record, so the empty button set
            // below comes from the order's own status.
            await host.PostAsync($"/Admin/Order/Cancel/{cancelled.Id}");
            var none = await host.PlaceOrderAsync("block-none");

            // ButtonsAsync returns form ids in page order, so these arrays also fix the order in
            // which the block lists its buttons.
            Assert.Equal(new[] { "economic-refresh-status", "economic-send-document" }, await ButtonsAsync(booked));
            Assert.Equal(new[] { "economic-export-now", "economic-refresh-status" }, await ButtonsAsync(draft));
            Assert.Empty(await ButtonsAsync(voided));
            Assert.Empty(await ButtonsAsync(cancelled));
            Assert.Equal(new[] { "economic-export-now" }, await ButtonsAsync(none));

            // With export off, an order without a record gets no block at all, while an order with
            // a record still shows its data but offers no buttons.
            await host.SaveSettingsAsync(settings => settings.Enabled = false);
            Assert.DoesNotContain("economic-block", await host.Http.GetStringAsync($"/Admin/Order/Edit/{none.Id}"));
            var page = await host.Http.GetStringAsync($"/Admin/Order/Edit/{booked.Id}");
            Assert.Equal("990001", Cell(page, "economic-booked-number"));
            Assert.Empty(await ButtonsAsync(booked));
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Places an order, marks it paid and books its invoice through the plug-in's manual export
    /// </summary>
    private async Task<Order> PlaceExportedOrderAsync(string name)
    {
        var order = await host.PlaceOrderAsync(name);
        // The order is paid first and then exported directly through the service, without waiting
        // for the scheduled task.
        await host.PostAsync($"/Admin/Order/MarkAsPaid/{order.Id}");
        using (var scope = host.Scope())
        {
            // The assertion shows the result's error message when no booked number came back, so
            // callers need a connection with BookInvoices on.
            var (record, result) = await host.Get<IEConomicService>(scope).ExportOrderManuallyAsync(order.Id);
            Assert.True(record?.BookedInvoiceNumber != null, result.ErrorMessage);
        }
        return order;
    }

    private async Task SaveRecordAsync(Order order, Action<EConomicOrderSync> change)
    {
        using var scope = host.Scope();
        var service = host.Get<IEConomicOrderSyncService>(scope);
        // GetOrCreateAsync makes a Pending record from a manual source when the order has none;
        // the change is then saved in the same scope.
        var record = await service.GetOrCreateAsync(order, EConomicSyncStatus.Pending, UploadSource.Manual);
        change(record);
        await service.UpdateAsync(record);
    }

    /// <summary>
    /// Matches the first td with that id up to its nearest closing tag, then trims and HTML-decodes
    /// it; a missing cell gives an empty string, because a failed match's group value is empty.
    /// </summary>
    private static string Cell(string page, string id) =>
        WebUtility.HtmlDecode(Regex.Match(page, $"<td id=\"{id}\">(.*?)</td>", RegexOptions.Singleline).Groups[1].Value.Trim());

    /// <summary>
    /// Reads the href of the first link with that id; with no such link, Attribute gets an empty
    /// string and returns null.
    /// </summary>
    private static string Href(string page, string id) => Attribute(Regex.Match(page, $"<a id=\"{id}\"[^>]*>").Value, "href");

    private static string Row(string page, string id) => Regex.Match(page, $"<tr id=\"{id}\">(.*?)</tr>", RegexOptions.Singleline).Groups[1].Value;

    /// <summary>
    /// The ids of all log rows, in page order, as strings.
    /// </summary>
    private static List<string> LogRowIds(string page) =>
        Regex.Matches(page, "<tr id=\"log-(\\d+)\">").Select(match => match.Groups[1].Value).ToList();

    /// <summary>
    /// The ids of the forms of the order page's e-conomic buttons, in page order
    /// </summary>
    private async Task<string[]> ButtonsAsync(Order order)
    {
        var page = await host.Http.GetStringAsync($"/Admin/Order/Edit/{order.Id}");
        // Only forms whose ids match one of the plug-in's button names count, so the order page's
        // other forms are ignored.
        return Regex.Matches(page, "<form id=\"(economic-(?:export-now|refresh-status|send-document|refund-send-\\d+))\"")
            .Select(match => match.Groups[1].Value).ToArray();
    }

    /// <summary>
    /// The attachment names of the queued e-mails to the order's billing address, one per e-mail
    /// </summary>
    private async Task<List<(int Id, string Attachment)>> EmailsToAsync(Order order)
    {
        using var scope = host.Scope();
        // Matches queued e-mails by the billing address's e-mail, which PlaceOrderAsync makes
        // unique per order with a GUID.
        var to = (await host.Get<IAddressService>(scope).GetAddressByIdAsync(order.BillingAddressId)).Email;
        return (await host.Get<IRepository<QueuedEmail>>(scope).GetAllAsync())
            .Where(email => email.To == to).Select(email => (email.Id, email.AttachmentFileName)).ToList();
    }

    #endregion
}
