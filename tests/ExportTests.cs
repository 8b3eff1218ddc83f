using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.EConomicIntegration;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;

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
        var snapshot = await ConnectAsync();
        try
        {
            var order = await PlaceOrderAsync("export", withShipping: true);
            Assert.Null(await RecordAsync(order.Id));

            await PostAsync($"/Admin/Order/MarkAsPaid/{order.Id}");
            Assert.Equal(EConomicSyncStatus.Pending, (await RecordAsync(order.Id)).Status);

            var run = await RunNowFromSettingsPageAsync();
            var message = run["message"]!.GetValue<string>();
            Assert.True(run["success"]!.GetValue<bool>(), message);
            //the counts of the run: at least this order succeeded and its document was sent
            Assert.All(new[] { "succeeded", "documents sent" }, count =>
                Assert.True(int.Parse(Regex.Match(message, $"(\\d+) {count}").Groups[1].Value) >= 1, message));

            var record = await RecordAsync(order.Id);
            Assert.Equal((EConomicSyncStatus.Uploaded, EConomicDocumentStatus.Sent), (record.Status, record.DocumentStatus));
            var invoice = await BookedAsync(order);
            Assert.Equal(record.BookedInvoiceNumber, invoice["bookedInvoiceNumber"]!.GetValue<int>());
            Assert.Equal(order.OrderTotal, invoice["grossAmount"]!.GetValue<decimal>());
            Assert.Equal(3, invoice["lines"]!.AsArray().Count);

            var pdfName = $"Invoice_{record.BookedInvoiceNumber}.pdf";
            using (var scope = host.Scope())
            {
                var to = (await host.Get<IAddressService>(scope).GetAddressByIdAsync(order.BillingAddressId)).Email;
                var email = Assert.Single(await host.Get<IRepository<QueuedEmail>>(scope).GetAllAsync(),
                    email => email.To == to);
                Assert.Equal(pdfName, email.AttachmentFileName);
                Assert.StartsWith("%PDF", File.ReadAllText(email.AttachmentFilePath));
            }
            Assert.Contains(pdfName, await host.Http.GetStringAsync("/Admin/QueuedEmail/List"));

            var note = Assert.Single(await NotesAsync(order.Id), note => note.DownloadId > 0);
            Assert.True(note.DisplayToCustomer);
            Assert.Contains(record.BookedInvoiceNumber.ToString()!, note.Note);
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    [Fact]
    public async Task The_scheduled_task_exports_an_unpaid_order_marks_it_paid_after_a_payment_in_economic_and_purges_old_log_records()
    {
        var snapshot = await ConnectAsync(settings =>
        {
            settings.ExportTrigger = ExportTrigger.OrderPlaced;
            settings.MarkOrdersPaid = true;
        });
        try
        {
            var order = await PlaceOrderAsync("scheduled", withShipping: true);
            Assert.Equal(EConomicSyncStatus.Pending, (await RecordAsync(order.Id)).Status);

            int taskId, retentionDays;
            using (var scope = host.Scope())
            {
                taskId = (await host.Get<IScheduleTaskService>(scope).GetTaskByTypeAsync(EConomicDefaults.TaskType)).Id;
                retentionDays = (await host.Get<ISettingService>(scope).LoadSettingAsync<EConomicIntegrationSettings>()).LogRetentionDays;
                var log = host.Get<IRepository<EConomicLog>>(scope);
                foreach (var age in new[] { retentionDays + 1, retentionDays - 1 })
                    await log.InsertAsync(new EConomicLog
                    {
                        LogType = EConomicLogType.Connection, LogLevel = EConomicLogLevel.Success,
                        Message = $"scheduled-test entry {age} days old", CreatedOnUtc = DateTime.UtcNow.AddDays(-age)
                    });
            }

            await PostAsync($"/Admin/ScheduleTask/RunNow/{taskId}");

            var invoice = await BookedAsync(order);
            Assert.Equal(order.OrderTotal, invoice["grossAmount"]!.GetValue<decimal>());
            Assert.Equal(order.OrderTotal, invoice["remainder"]!.GetValue<decimal>());
            Assert.Equal(1, invoice["paymentTerms"]!["paymentTermsNumber"]!.GetValue<int>());
            Assert.Equal(PaymentStatus.Pending, (await OrderAsync(order.Id)).PaymentStatus);
            using (var scope = host.Scope())
                Assert.Equal(new[] { $"scheduled-test entry {retentionDays - 1} days old" },
                    (await host.Get<IEConomicLogService>(scope).SearchAsync(searchText: "scheduled-test entry")).Select(entry => entry.Message));

            using (var standIn = new HttpClient())
                (await standIn.PostAsJsonAsync($"{host.EConomicUrl}/stand-in/invoices/booked/{invoice["bookedInvoiceNumber"]}/payments",
                    new { amount = order.OrderTotal })).EnsureSuccessStatusCode();
            await PostAsync($"/Admin/ScheduleTask/RunNow/{taskId}");

            Assert.Equal(PaymentStatus.Paid, (await OrderAsync(order.Id)).PaymentStatus);
            var record = await RecordAsync(order.Id);
            Assert.Equal(EConomicPaymentStatus.Paid, record.PaymentStatus);
            Assert.NotNull(record.MarkedPaidOnUtc);
        }
        finally
        {
            await RestoreAsync(snapshot);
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
            var placed = await PlaceOrderAsync("trigger-placed");
            var queued = await RecordAsync(placed.Id);
            Assert.Equal((EConomicSyncStatus.Pending, UploadSource.Event), (queued.Status, queued.LastSource));

            await SaveAsync(settings =>
            {
                settings.ExportTrigger = ExportTrigger.OrderPaid;
                settings.ExcludedPaymentMethods = "Payments.Manual";
            });
            var paid = await PlaceOrderAsync("trigger-paid");
            Assert.Null(await RecordAsync(paid.Id));
            await PostAsync($"/Admin/Order/MarkAsPaid/{paid.Id}");
            Assert.Equal(EConomicSyncStatus.Pending, (await RecordAsync(paid.Id)).Status);

            var excluded = await PlaceOrderAsync("trigger-excluded", paymentMethod: "Payments.Manual");
            await PostAsync($"/Admin/Order/MarkAsPaid/{excluded.Id}");
            await RunAsync();

            var record = await RecordAsync(excluded.Id);
            Assert.Equal(EConomicSyncStatus.Skipped, record.Status);
            Assert.Equal("Payment method Payments.Manual is excluded.", record.LastError);
            using (var scope = host.Scope())
                Assert.Contains(await host.Get<IEConomicLogService>(scope).SearchAsync(orderId: excluded.Id),
                    entry => entry.LogLevel == EConomicLogLevel.Warning && entry.Message.EndsWith("Payments.Manual is excluded."));
            Assert.Null(await BookedAsync(excluded, required: false));
            Assert.NotNull(await BookedAsync(paid));

            // under the manual trigger neither the events nor the scheduled run queue an order
            await SaveAsync(settings => settings.ExportTrigger = ExportTrigger.Manual);
            var manual = await PlaceOrderAsync("trigger-manual");
            await PostAsync($"/Admin/Order/MarkAsPaid/{manual.Id}");
            await RunAsync();
            Assert.Null(await RecordAsync(manual.Id));
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    [Fact]
    public async Task A_failing_upload_waits_its_retry_delay_and_is_abandoned_after_the_last_attempt()
    {
        //the stand-in refuses a customer in an unknown customer group
        var snapshot = await ConnectAsync(settings =>
        {
            settings.MaxUploadAttempts = 2;
            settings.CustomerGroupNumber = 99;
        });
        try
        {
            var order = await PlaceOrderAsync("retry");
            await PostAsync($"/Admin/Order/MarkAsPaid/{order.Id}");

            var started = DateTime.UtcNow;
            await RunAsync();
            var record = await RecordAsync(order.Id);
            Assert.Equal((EConomicSyncStatus.Failed, 1), (record.Status, record.Attempts));
            Assert.InRange(record.NextAttemptOnUtc!.Value, started + EConomicDefaults.RetryDelays[0], DateTime.UtcNow + EConomicDefaults.RetryDelays[0]);

            //not due yet: the run leaves it alone
            await RunAsync();
            Assert.Equal(1, (await RecordAsync(order.Id)).Attempts);

            record.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1);
            using (var scope = host.Scope())
                await host.Get<IEConomicOrderSyncService>(scope).UpdateAsync(record);
            await RunAsync();
            await RunAsync();

            record = await RecordAsync(order.Id);
            Assert.Equal((EConomicSyncStatus.Abandoned, 2, (DateTime?)null), (record.Status, record.Attempts, record.NextAttemptOnUtc));
            var notes = (await NotesAsync(order.Id)).Select(note => note.Note).ToList();
            Assert.Contains(notes, note => note.Contains("(attempt 1/2)") && note.Contains("Next attempt"));
            Assert.Contains(notes, note => note.Contains("(attempt 2/2)") && note.Contains("will not be retried again"));
            Assert.Null(await BookedAsync(order, required: false));
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    [Fact]
    public async Task A_total_that_differs_from_the_order_is_evened_out_by_the_rounding_line_before_and_after_the_draft_is_created()
    {
        var snapshot = await ConnectAsync();
        try
        {
            //3 x 9.99 and 7 x 13.33 at 25 %: the lines' net prices in whole cents come to 123.24, the order to 123.28
            var rounded = await PlaceOrderAsync("rounding", roundingItems: true);
            await PostAsync($"/Admin/Order/MarkAsPaid/{rounded.Id}");
            await RunAsync();

            var invoice = await BookedAsync(rounded);
            Assert.Equal(123.28m, rounded.OrderTotal);
            Assert.Equal(rounded.OrderTotal, invoice["grossAmount"]!.GetValue<decimal>());
            var line = invoice["lines"]!.AsArray().Last()!;
            Assert.Equal(("NOP-AFRUNDING", 0.04m), (line["product"]!["productNumber"]!.GetValue<string>(), line["unitNetPrice"]!.GetValue<decimal>()));

            //a rounding product with VAT: e-conomic's total is 0.01 off, so the draft's rounding line is corrected
            await SaveAsync(settings => settings.ProductNumberRounding = "NOP-VARE");
            var corrected = await PlaceOrderAsync("rounding-vat", roundingItems: true);
            await PostAsync($"/Admin/Order/MarkAsPaid/{corrected.Id}");
            await RunAsync();

            invoice = await BookedAsync(corrected);
            Assert.Equal(corrected.OrderTotal, invoice["grossAmount"]!.GetValue<decimal>());
            line = invoice["lines"]!.AsArray().Last()!;
            Assert.Equal(("NOP-VARE", 0.03m), (line["product"]!["productNumber"]!.GetValue<string>(), line["unitNetPrice"]!.GetValue<decimal>()));
            Assert.Equal(EConomicSyncStatus.Uploaded, (await RecordAsync(corrected.Id)).Status);
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Connects all stores to the stand-in's agreement through the plug-in (settings, test connection, generic
    /// products) with the trigger "order paid", invoice e-mail and order note; returns the settings as they were
    /// </summary>
    private async Task<IDictionary<int, string>> ConnectAsync(Action<EConomicIntegrationSettings> change = null)
    {
        IDictionary<int, string> snapshot;
        using (var scope = host.Scope())
            snapshot = (await host.Get<IRepository<Setting>>(scope).GetAllAsync())
                .Where(setting => setting.Name.StartsWith("economicintegrationsettings.")).ToDictionary(setting => setting.Id, setting => setting.Value);

        await SaveAsync(settings =>
        {
            settings.AppSecretToken = HostFixture.Secret;
            settings.AgreementGrantToken = HostFixture.Grant;
            settings.UseDemoAgreement = false;
        });
        using (var scope = host.Scope())
            Assert.True(string.IsNullOrEmpty((await host.Get<IEConomicService>(scope).TestConnectionAsync(0)).Error));

        await SaveAsync(settings =>
        {
            settings.Enabled = true;
            settings.ExportTrigger = ExportTrigger.OrderPaid;
            settings.ExportFromDateUtc = DateTime.UtcNow.AddDays(-1);
            settings.LayoutNumber = 19;
            settings.PaidPaymentTermsNumber = 2;
            settings.UnpaidPaymentTermsNumber = 1;
            settings.UnitNumber = 1;
            settings.CustomerMode = CustomerMode.PerCustomer;
            settings.CustomerGroupNumber = 1;
            settings.ProductGroupNumberVat = 1;
            settings.ProductGroupNumberNoVat = 2;
            settings.BookInvoices = true;
            settings.SendInvoiceEmail = true;
            settings.AddInvoiceToOrderNotes = true;
            change?.Invoke(settings);
        });
        using (var scope = host.Scope())
            Assert.Equal(0, (await host.Get<IEConomicService>(scope).CreateMissingProductsAsync(0)).Failed);

        return snapshot;
    }

    /// <summary>
    /// Changes the settings of all stores
    /// </summary>
    private async Task SaveAsync(Action<EConomicIntegrationSettings> change)
    {
        using var scope = host.Scope();
        var settingService = host.Get<ISettingService>(scope);
        var settings = await settingService.LoadSettingAsync<EConomicIntegrationSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings, 0);
        await settingService.ClearCacheAsync();
    }

    private async Task RestoreAsync(IDictionary<int, string> snapshot)
    {
        using var scope = host.Scope();
        var repository = host.Get<IRepository<Setting>>(scope);
        foreach (var setting in (await repository.GetAllAsync()).Where(setting => setting.Name.StartsWith("economicintegrationsettings.")))
        {
            if (!snapshot.TryGetValue(setting.Id, out var before))
                await repository.DeleteAsync(setting);
            else if (before != setting.Value)
            {
                setting.Value = before;
                await repository.UpdateAsync(setting);
            }
        }
        await host.Get<ISettingService>(scope).ClearCacheAsync();
        await host.Get<IEConomicService>(scope).ClearCacheAsync();
    }

    /// <summary>
    /// Places an order in store 1 through the host: two items with 25 % VAT (and shipping), or the items whose
    /// net prices need a rounding line
    /// </summary>
    private async Task<Order> PlaceOrderAsync(string name, bool withShipping = false, bool roundingItems = false,
        string paymentMethod = "Payments.CheckMoneyOrder")
    {
        var email = $"{name}-{Guid.NewGuid():N}@example.dk";
        var address = new { FirstName = "Karen", LastName = "Hansen", Email = email, CountryCode = "DK", City = "Aarhus", Address1 = "Gade 1", ZipPostalCode = "8000" };
        var response = await host.Http.PostAsJsonAsync("/Admin/Order/Place", new
        {
            StoreId = 1,
            Customer = new { Email = email, FirstName = "Karen", LastName = "Hansen" },
            BillingAddress = address,
            ShippingAddress = withShipping ? address : null,
            Items = roundingItems
                ? new[]
                {
                    new { Sku = "GLAS", Name = "Glas", Quantity = 3, UnitPriceInclTax = 9.99m, VatRate = 25m },
                    new { Sku = "SKE", Name = "Ske", Quantity = 7, UnitPriceInclTax = 13.33m, VatRate = 25m }
                }
                : new[]
                {
                    new { Sku = "KOP", Name = "Kop", Quantity = 2, UnitPriceInclTax = 125m, VatRate = 25m },
                    new { Sku = "TALLERKEN", Name = "Tallerken", Quantity = 1, UnitPriceInclTax = 99.95m, VatRate = 25m }
                },
            ShippingInclTax = withShipping ? 49m : 0m,
            ShippingExclTax = withShipping ? 39.2m : 0m,
            ShippingMethod = withShipping ? "GLS" : null,
            PaymentMethodSystemName = paymentMethod
        });
        response.EnsureSuccessStatusCode();
        var id = (await response.Content.ReadFromJsonAsync<JsonObject>())!["order"]!["id"]!.GetValue<int>();
        return await OrderAsync(id);
    }

    private async Task PostAsync(string url)
    {
        (await host.Http.PostAsync(url, null)).EnsureSuccessStatusCode();
    }

    private async Task<EConomicRunResult> RunAsync()
    {
        using var scope = host.Scope();
        return await host.Get<IEConomicService>(scope).ExportOrdersAsync(null, true);
    }

    /// <summary>
    /// Presses "run now" on the settings page: a POST with the page's anti-forgery token, answered with JSON
    /// </summary>
    private async Task<JsonObject> RunNowFromSettingsPageAsync()
    {
        var page = await host.Http.GetStringAsync("/Admin/EConomicSettings/Configure");
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;
        var response = await host.Http.PostAsync("/Admin/EConomicSettings/ManualRunTask",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = token }));
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    private async Task<Order> OrderAsync(int id)
    {
        using var scope = host.Scope();
        return await host.Get<IOrderService>(scope).GetOrderByIdAsync(id);
    }

    private async Task<IList<OrderNote>> NotesAsync(int orderId)
    {
        using var scope = host.Scope();
        return await host.Get<IOrderService>(scope).GetOrderNotesByOrderIdAsync(orderId);
    }

    private async Task<EConomicOrderSync> RecordAsync(int orderId)
    {
        using var scope = host.Scope();
        return await host.Get<IEConomicOrderSyncService>(scope).GetByOrderIdAsync(orderId);
    }

    /// <summary>
    /// The booked invoice of the order in the stand-in (found by its reference, the order number)
    /// </summary>
    private async Task<JsonNode> BookedAsync(Order order, bool required = true)
    {
        using var standIn = new HttpClient();
        var state = (await standIn.GetFromJsonAsync<JsonObject>($"{host.EConomicUrl}/stand-in/state"))!;
        var invoice = state["booked"]!.AsArray()
            .SingleOrDefault(item => item!["references"]?["other"]?.GetValue<string>() == order.CustomOrderNumber);
        if (required)
            Assert.NotNull(invoice);
        return invoice;
    }

    #endregion
}
