using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.EConomicIntegration;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using static EConomicIntegration.Tests.PluginSteps;

namespace EConomicIntegration.Tests;

/// <summary>
/// The order export: orders placed and paid through the host, queued by the plug-in's event consumer and sent
/// by its run (the settings page's "run now" or the host's scheduled task) to the e-conomic stand-in.
/// </summary>
[Collection("host")]
public class ExportTests(HostFixture host)
{
    #region Jobs

    [Fact]
    public async Task A_paid_order_is_queued_and_run_now_books_its_total_and_mails_and_notes_the_pdf()
    {
        // Invoice e-mail and order notes are switched on here, and the PDF checks below rely on
        // both.
        var snapshot = await ConnectAsync();
        try
        {
            var order = await host.PlaceOrderAsync("export", withShipping: true);
            // Placing alone queues nothing under the trigger in effect; the record appears only
            // once the order is marked paid.
            Assert.Null(await host.SyncRecordAsync(order.Id));

            await host.PostAsync($"/Admin/Order/MarkAsPaid/{order.Id}");
            Assert.Equal(EConomicSyncStatus.Pending, (await host.SyncRecordAsync(order.Id)).Status);

            // Goes through the real page and its anti-forgery token, so the controller's JSON
            // answer is checked as well.
            var run = await RunNowFromSettingsPageAsync();
            var message = run["message"]!.GetValue<string>();
            Assert.True(run["success"]!.GetValue<bool>(), message);
            //the counts of the run: at least this order succeeded and its document was sent
            Assert.All(new[] { "succeeded", "documents sent" }, count =>
                Assert.True(int.Parse(Regex.Match(message, $"(\\d+) {count}").Groups[1].Value) >= 1, message));

            var record = await host.SyncRecordAsync(order.Id);
            // Uploaded means the invoice was booked; Sent means its document went out.
            Assert.Equal((EConomicSyncStatus.Uploaded, EConomicDocumentStatus.Sent), (record.Status, record.DocumentStatus));
            var invoice = await host.BookedInvoiceAsync(order);
            Assert.Equal(record.BookedInvoiceNumber, invoice["bookedInvoiceNumber"]!.GetValue<int>());
            // The booked gross amount must match the order total to the cent.
            Assert.Equal(order.OrderTotal, invoice["grossAmount"]!.GetValue<decimal>());
            Assert.Equal(3, invoice["lines"]!.AsArray().Count);

            var pdfName = $"Invoice_{record.BookedInvoiceNumber}.pdf";
            using (var scope = host.Scope())
            {
                var to = (await host.Get<IAddressService>(scope).GetAddressByIdAsync(order.BillingAddressId)).Email;
                // Exactly one queued e-mail goes to the billing address's e-mail, or Single fails.
                var email = Assert.Single(await host.Get<IRepository<QueuedEmail>>(scope).GetAllAsync(),
                    email => email.To == to);
                Assert.Equal(pdfName, email.AttachmentFileName);
                // The saved attachment must begin with the PDF header %PDF.
                Assert.StartsWith("%PDF", File.ReadAllText(email.AttachmentFilePath));
            }
            Assert.Contains(pdfName, await host.Http.GetStringAsync("/Admin/QueuedEmail/List"));

            // Exactly one note carries a download, the invoice PDF; it is shown to the customer
            // and names the booked invoice number.
            var note = Assert.Single(await NotesAsync(order.Id), note => note.DownloadId > 0);
            Assert.True(note.DisplayToCustomer);
            Assert.Contains(record.BookedInvoiceNumber.ToString()!, note.Note);
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    [Fact]
    public async Task The_scheduled_task_exports_an_unpaid_order_marks_it_paid_after_a_payment_in_economic_and_purges_old_log_records()
    {
        var snapshot = await ConnectAsync(settings =>
        {
            // Queues the order when it is placed, so an unpaid order is exported.
            settings.ExportTrigger = ExportTrigger.OrderPlaced;
            // Lets a run mark the order paid once the payment is registered in e-conomic.
            settings.MarkOrdersPaid = true;
        });
        try
        {
            var order = await host.PlaceOrderAsync("scheduled", withShipping: true);
            Assert.Equal(EConomicSyncStatus.Pending, (await host.SyncRecordAsync(order.Id)).Status);

            int taskId, retentionDays;
            using (var scope = host.Scope())
            {
                // The task is found by the plug-in's task type, so the host's run-now can be
                // posted for it.
                taskId = (await host.Get<IScheduleTaskService>(scope).GetTaskByTypeAsync(EConomicDefaults.TaskType)).Id;
                retentionDays = (await host.Get<ISettingService>(scope).LoadSettingAsync<EConomicIntegrationSettings>()).LogRetentionDays;
                var log = host.Get<IRepository<EConomicLog>>(scope);
                // One entry a day past the retention period and one a day inside it; only the
                // younger must survive the run's purge.
                foreach (var age in new[] { retentionDays + 1, retentionDays - 1 })
                    await log.InsertAsync(new EConomicLog
                    {
                        LogType = EConomicLogType.Connection, LogLevel = EConomicLogLevel.Success,
                        Message = $"scheduled-test entry {age} days old", CreatedOnUtc = DateTime.UtcNow.AddDays(-age)
                    });
            }

            await host.PostAsync($"/Admin/ScheduleTask/RunNow/{taskId}");

            var invoice = await host.BookedInvoiceAsync(order);
            Assert.Equal(order.OrderTotal, invoice["grossAmount"]!.GetValue<decimal>());
            // A remainder equal to the gross amount means nothing is paid in e-conomic yet.
            Assert.Equal(order.OrderTotal, invoice["remainder"]!.GetValue<decimal>());
            Assert.Equal(1, invoice["paymentTerms"]!["paymentTermsNumber"]!.GetValue<int>());
            // So the order stays pending even with MarkOrdersPaid on.
            Assert.Equal(PaymentStatus.Pending, (await host.OrderAsync(order.Id)).PaymentStatus);
            using (var scope = host.Scope())
                Assert.Equal(new[] { $"scheduled-test entry {retentionDays - 1} days old" },
                    (await host.Get<IEConomicLogService>(scope).SearchAsync(searchText: "scheduled-test entry")).Select(entry => entry.Message));

            await host.RegisterPaymentInStandInAsync(invoice["bookedInvoiceNumber"]!.GetValue<int>(), order.OrderTotal);
            await host.PostAsync($"/Admin/ScheduleTask/RunNow/{taskId}");

            Assert.Equal(PaymentStatus.Paid, (await host.OrderAsync(order.Id)).PaymentStatus);
            var record = await host.SyncRecordAsync(order.Id);
            Assert.Equal(EConomicPaymentStatus.Paid, record.PaymentStatus);
            Assert.NotNull(record.MarkedPaidOnUtc);
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    #endregion

    #region Rules

    [Fact]
    public async Task Triggers_queue_a_placed_order_at_once_a_paid_order_on_payment_and_skip_an_excluded_payment_method_with_its_reason_and_manual_queues_none()
    {
        var snapshot = await ConnectAsync(settings => settings.ExportTrigger = ExportTrigger.OrderPlaced);
        try
        {
            var placed = await host.PlaceOrderAsync("trigger-placed");
            var queued = await host.SyncRecordAsync(placed.Id);
            // Queued at once by the event consumer, which is recorded as its source.
            Assert.Equal((EConomicSyncStatus.Pending, UploadSource.Event), (queued.Status, queued.LastSource));

            await host.SaveSettingsAsync(settings =>
            {
                settings.ExportTrigger = ExportTrigger.OrderPaid;
                // From now on, orders paid with this method must be skipped instead of uploaded.
                settings.ExcludedPaymentMethods = "Payments.Manual";
            });
            var paid = await host.PlaceOrderAsync("trigger-paid");
            // Under OrderPaid, placing the order queues nothing; the payment does.
            Assert.Null(await host.SyncRecordAsync(paid.Id));
            await host.PostAsync($"/Admin/Order/MarkAsPaid/{paid.Id}");
            Assert.Equal(EConomicSyncStatus.Pending, (await host.SyncRecordAsync(paid.Id)).Status);

            // Placed with the excluded method and paid, so it is queued and then judged by the
            // run.
            var excluded = await host.PlaceOrderAsync("trigger-excluded", paymentMethod: "Payments.Manual");
            await host.PostAsync($"/Admin/Order/MarkAsPaid/{excluded.Id}");
            await host.RunExportAsync();

            var record = await host.SyncRecordAsync(excluded.Id);
            // Skipped, with the exact reason stored as its last error and logged as a warning.
            Assert.Equal(EConomicSyncStatus.Skipped, record.Status);
            Assert.Equal("Payment method Payments.Manual is excluded.", record.LastError);
            using (var scope = host.Scope())
                Assert.Contains(await host.Get<IEConomicLogService>(scope).SearchAsync(orderId: excluded.Id),
                    entry => entry.LogLevel == EConomicLogLevel.Warning && entry.Message.EndsWith("Payments.Manual is excluded."));
            // required: false lets the lookup return null instead of failing when no invoice was
            // booked.
            Assert.Null(await host.BookedInvoiceAsync(excluded, required: false));
            Assert.NotNull(await host.BookedInvoiceAsync(paid));

            // under the manual trigger neither the events nor the scheduled run queue an order
            await host.SaveSettingsAsync(settings => settings.ExportTrigger = ExportTrigger.Manual);
            var manual = await host.PlaceOrderAsync("trigger-manual");
            await host.PostAsync($"/Admin/Order/MarkAsPaid/{manual.Id}");
            await host.RunExportAsync();
            Assert.Null(await host.SyncRecordAsync(manual.Id));
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    [Fact]
    public async Task A_failing_upload_waits_its_retry_delay_and_is_abandoned_after_the_last_attempt()
    {
        //the stand-in refuses a customer in an unknown customer group
        var snapshot = await ConnectAsync(settings =>
        {
            // Two attempts, so the second failure abandons the order.
            settings.MaxUploadAttempts = 2;
            settings.CustomerGroupNumber = 99;
        });
        try
        {
            var order = await host.PlaceOrderAsync("retry");
            await host.PostAsync($"/Admin/Order/MarkAsPaid/{order.Id}");

            // Taken before the run, so the next attempt must fall between this time and now, each
            // plus the first retry delay.
            var started = DateTime.UtcNow;
            await host.RunExportAsync();
            var record = await host.SyncRecordAsync(order.Id);
            // The first failure counts one attempt and leaves the record Failed, not Abandoned.
            Assert.Equal((EConomicSyncStatus.Failed, 1), (record.Status, record.Attempts));
            Assert.InRange(record.NextAttemptOnUtc!.Value, started + EConomicDefaults.RetryDelays[0], DateTime.UtcNow + EConomicDefaults.RetryDelays[0]);

            //not due yet: the run leaves it alone
            await host.RunExportAsync();
            Assert.Equal(1, (await host.SyncRecordAsync(order.Id)).Attempts);

            // Moves the next attempt a minute into the past so it is due without waiting out the
            // delay; the change is saved through the sync service.
            record.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1);
            using (var scope = host.Scope())
                await host.Get<IEConomicOrderSyncService>(scope).UpdateAsync(record);
            await host.RunExportAsync();
            // The first of these runs makes attempt 2 and abandons the order; the second shows
            // that an abandoned record is not retried, since its attempts stay at 2.
            await host.RunExportAsync();

            record = await host.SyncRecordAsync(order.Id);
            // Abandoning also clears the time of the next attempt.
            Assert.Equal((EConomicSyncStatus.Abandoned, 2, (DateTime?)null), (record.Status, record.Attempts, record.NextAttemptOnUtc));
            var notes = (await NotesAsync(order.Id)).Select(note => note.Note).ToList();
            // Each failed attempt adds a note counted against the maximum, and the last note says
            // no retry follows.
            Assert.Contains(notes, note => note.Contains("(attempt 1/2)") && note.Contains("Next attempt"));
            Assert.Contains(notes, note => note.Contains("(attempt 2/2)") && note.Contains("will not be retried again"));
            Assert.Null(await host.BookedInvoiceAsync(order, required: false));
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    [Fact]
    public async Task A_total_that_differs_from_the_order_is_evened_out_by_the_rounding_line_before_and_after_the_draft_is_created()
    {
        var snapshot = await ConnectAsync();
        try
        {
            //3 x 9.99 and 7 x 13.33 at 25 %: the lines' net prices in whole cents come to 123.24, the order to 123.28
            var rounded = await host.PlaceOrderAsync("rounding", items: RoundingItems);
            await host.PostAsync($"/Admin/Order/MarkAsPaid/{rounded.Id}");
            await host.RunExportAsync();

            var invoice = await host.BookedInvoiceAsync(rounded);
            // Gross: 3 x 9.99 + 7 x 13.33 = 29.97 + 93.31 = 123.28.
            Assert.Equal(123.28m, rounded.OrderTotal);
            Assert.Equal(rounded.OrderTotal, invoice["grossAmount"]!.GetValue<decimal>());
            var line = invoice["lines"]!.AsArray().Last()!;
            // Net per unit 9.99 / 1.25 = 7.992, rounded to 7.99, and 13.33 / 1.25 = 10.664,
            // rounded to 10.66; 23.97 + 74.62 = 98.59 net gives 123.2375, rounded to 123.24 gross,
            // so the last line carries the 0.04 gap.
            Assert.Equal(("NOP-AFRUNDING", 0.04m), (line["product"]!["productNumber"]!.GetValue<string>(), line["unitNetPrice"]!.GetValue<decimal>()));

            //a rounding product with VAT: e-conomic's total is 0.01 off, so the draft's rounding line is corrected
            await host.SaveSettingsAsync(settings => settings.ProductNumberRounding = "NOP-VARE");
            // The goods product, which carries VAT, now serves as the rounding product, so the
            // rounding line is taxed at 25 %.
            var corrected = await host.PlaceOrderAsync("rounding-vat", items: RoundingItems);
            await host.PostAsync($"/Admin/Order/MarkAsPaid/{corrected.Id}");
            await host.RunExportAsync();

            invoice = await host.BookedInvoiceAsync(corrected);
            Assert.Equal(corrected.OrderTotal, invoice["grossAmount"]!.GetValue<decimal>());
            line = invoice["lines"]!.AsArray().Last()!;
            // A 0.04 net line gives 98.63 x 1.25 = 123.2875, rounded to 123.29; at 0.03 it is
            // 98.62 x 1.25 = 123.275, rounded to 123.28, the order total.
            Assert.Equal(("NOP-VARE", 0.03m), (line["product"]!["productNumber"]!.GetValue<string>(), line["unitNetPrice"]!.GetValue<decimal>()));
            Assert.Equal(EConomicSyncStatus.Uploaded, (await host.SyncRecordAsync(corrected.Id)).Status);
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Connects all stores to the stand-in's agreement with invoice e-mail and order note and the given changes;
    /// returns the settings as they were
    /// </summary>
    private Task<IDictionary<int, string>> ConnectAsync(Action<EConomicIntegrationSettings> change = null) =>
        host.ConnectAsync(settings =>
        {
            settings.SendInvoiceEmail = true;
            settings.AddInvoiceToOrderNotes = true;
            // Applied after the defaults above, so a test can override them.
            change?.Invoke(settings);
        });

    /// <summary>
    /// 3 x 9.99 and 7 x 13.33 at 25 %, whose net prices need a rounding line
    /// </summary>
    private static readonly PlacedItem[] RoundingItems =
    [
        new("GLAS", "Glas", 3, 9.99m, 25m),
        new("SKE", "Ske", 7, 13.33m, 25m)
    ];

    /// <summary>
    /// Presses "run now" on the settings page: a POST with the page's anti-forgery token, answered with JSON
    /// </summary>
    private async Task<JsonObject> RunNowFromSettingsPageAsync()
    {
        // The page is loaded first because the POST needs the token embedded in it.
        var page = await host.Http.GetStringAsync("/Admin/EConomicSettings/Configure");
        var response = await host.Http.PostAsync("/Admin/EConomicSettings/ManualRunTask",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = AntiForgeryToken(page) }));
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    private async Task<IList<OrderNote>> NotesAsync(int orderId)
    {
        using var scope = host.Scope();
        return await host.Get<IOrderService>(scope).GetOrderNotesByOrderIdAsync(orderId);
    }

    #endregion
}
