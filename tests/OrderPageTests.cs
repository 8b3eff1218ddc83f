using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.EConomicIntegration;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Factories;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Orders;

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
        var snapshot = await ConnectAsync();
        try
        {
            var order = await PlaceOrderAsync("export-now");
            var page = await host.Http.GetStringAsync($"/Admin/Order/Edit/{order.Id}");
            Assert.Contains("id=\"economic-no-record\"", page);

            page = await SubmitAsync(page, "economic-export-now");

            var record = await RecordAsync(order.Id);
            Assert.Equal(EConomicSyncStatus.Uploaded, record.Status);
            Assert.Equal(record.BookedInvoiceNumber, (await BookedAsync(order))["bookedInvoiceNumber"]!.GetValue<int>());
            Assert.Equal(record.BookedInvoiceNumber.ToString(), Cell(page, "economic-booked-number"));
            Assert.Equal($"{order.OrderTotal:N2} DKK", Cell(page, "economic-total"));
            Assert.Contains("invoice/booked/view?bookedInvoiceNumber=" + record.BookedInvoiceNumber, Href(page, "economic-invoice-link"));
            using (var scope = host.Scope())
                Assert.Contains($"Log entries: {await host.Get<IEConomicLogService>(scope).CountByOrderAsync(order.Id)}<", page);

            var pdf = await host.Http.GetAsync(Href(page, "economic-invoice-pdf"));
            Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
            Assert.Equal($"Invoice_{record.BookedInvoiceNumber}.pdf", pdf.Content.Headers.ContentDisposition!.FileName);
            Assert.StartsWith("%PDF", await pdf.Content.ReadAsStringAsync());
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    [Fact]
    public async Task Refresh_status_after_a_payment_registered_in_economic_shows_the_invoice_paid()
    {
        var snapshot = await ConnectAsync();
        try
        {
            var order = await PlaceExportedOrderAsync("refresh");
            var booked = (await RecordAsync(order.Id)).BookedInvoiceNumber;
            using (var standIn = new HttpClient())
                (await standIn.PostAsJsonAsync($"{host.EConomicUrl}/stand-in/invoices/booked/{booked}/payments",
                    new { amount = order.OrderTotal })).EnsureSuccessStatusCode();

            var page = await SubmitAsync(await host.Http.GetStringAsync($"/Admin/Order/Edit/{order.Id}"), "economic-refresh-status");

            var record = await RecordAsync(order.Id);
            Assert.Equal(EConomicPaymentStatus.Paid, record.PaymentStatus);
            Assert.Equal(0m, record.Remainder);
            Assert.Equal("Paid", Cell(page, "economic-payment-status"));
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    [Fact]
    public async Task Send_document_queues_the_invoice_email_again()
    {
        var snapshot = await ConnectAsync(settings => settings.SendInvoiceEmail = true);
        try
        {
            var order = await PlaceExportedOrderAsync("send-document");
            var emailsBefore = await EmailsToAsync(order);

            var page = await SubmitAsync(await host.Http.GetStringAsync($"/Admin/Order/Edit/{order.Id}"), "economic-send-document");

            Assert.Contains("The invoice document was sent.", page);
            var email = Assert.Single((await EmailsToAsync(order)).Except(emailsBefore));
            Assert.Equal($"Invoice_{(await RecordAsync(order.Id)).BookedInvoiceNumber}.pdf", email.Attachment);
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    [Fact]
    public async Task Send_on_a_pending_refund_creates_its_credit_note()
    {
        var snapshot = await ConnectAsync();
        try
        {
            var order = await PlaceExportedOrderAsync("refund-send");
            (await host.Http.PostAsJsonAsync($"/Admin/Order/Refund/{order.Id}", new { amount = 100m })).EnsureSuccessStatusCode();
            var refund = Assert.Single(await RefundsAsync(order.Id));
            Assert.Equal(EConomicRefundStatus.Pending, refund.Status);

            var page = await SubmitAsync(await host.Http.GetStringAsync($"/Admin/Order/Edit/{order.Id}"), $"economic-refund-send-{refund.Id}");

            refund = Assert.Single(await RefundsAsync(order.Id));
            Assert.Equal(EConomicRefundStatus.Created, refund.Status);
            Assert.NotNull(refund.CreditNoteBookedNumber);
            Assert.DoesNotContain($"economic-refund-send-{refund.Id}", page);
            var pdf = await host.Http.GetAsync(Href(page, $"economic-refund-pdf-{refund.Id}"));
            Assert.Equal($"CreditNote_{refund.CreditNoteBookedNumber}.pdf", pdf.Content.Headers.ContentDisposition!.FileName);
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    [Fact]
    public async Task Queue_selected_on_the_order_list_queues_the_ticked_orders()
    {
        var snapshot = await ConnectAsync();
        try
        {
            var first = await PlaceOrderAsync("selected-1");
            var second = await PlaceOrderAsync("selected-2");
            var list = await host.Http.GetStringAsync("/Admin/Order/List");

            var response = await host.Http.PostAsync("/Admin/EConomicOrder/QueueSelected", new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("selectedIds", first.Id.ToString()),
                new KeyValuePair<string, string>("selectedIds", second.Id.ToString()),
                new KeyValuePair<string, string>("__RequestVerificationToken", Token(list))
            }));

            response.EnsureSuccessStatusCode();
            Assert.Contains("2 order(s) queued for e-conomic, 0 skipped.", await response.Content.ReadAsStringAsync());
            foreach (var order in new[] { first, second })
            {
                var record = await RecordAsync(order.Id);
                Assert.Equal((EConomicSyncStatus.Pending, UploadSource.Bulk), (record.Status, record.LastSource));
            }
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    [Fact]
    public async Task The_synced_orders_list_finds_an_order_by_its_invoice_number_and_queue_missing_queues_the_range_s_orders_without_record()
    {
        var snapshot = await ConnectAsync();
        try
        {
            var exported = await PlaceExportedOrderAsync("list");
            var booked = (await RecordAsync(exported.Id)).BookedInvoiceNumber;

            var list = await host.Http.GetStringAsync($"/Admin/EConomicOrder/List?InvoiceText={booked}");
            Assert.Equal(new[] { exported.Id.ToString() }, Regex.Matches(list, "href=\"/Admin/Order/Edit/(\\d+)\"").Select(match => match.Groups[1].Value));

            //paid while the export was off: no record (in store 2, where no other test places orders)
            await SaveAsync(settings => settings.Enabled = false);
            var missing = await PlaceOrderAsync("list-missing", storeId: 2);
            await PostAsync($"/Admin/Order/MarkAsPaid/{missing.Id}");
            await SaveAsync(settings => settings.Enabled = true);
            Assert.Null(await RecordAsync(missing.Id));

            var today = DateTime.UtcNow.Date;
            await SubmitAsync(list, "queue-missing", new()
            {
                ["StoreId"] = "2",
                ["MissingFrom"] = today.AddDays(-1).ToString("yyyy-MM-dd"),
                ["MissingTo"] = today.AddDays(1).ToString("yyyy-MM-dd")
            });

            var record = await RecordAsync(missing.Id);
            Assert.Equal((EConomicSyncStatus.Pending, UploadSource.Bulk), (record.Status, record.LastSource));
            Assert.Equal(EConomicSyncStatus.Uploaded, (await RecordAsync(exported.Id)).Status);
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    [Fact]
    public async Task The_log_list_filters_by_order_and_level_deletes_one_entry_and_clears_the_rest()
    {
        var order = await PlaceOrderAsync("log");
        using (var scope = host.Scope())
        {
            var log = host.Get<IRepository<EConomicLog>>(scope);
            foreach (var (orderId, level) in new[] { (order.Id, EConomicLogLevel.Error), (order.Id, EConomicLogLevel.Error), (order.Id, EConomicLogLevel.Success), (0, EConomicLogLevel.Error) })
                await log.InsertAsync(new EConomicLog
                {
                    StoreId = 1, LogType = EConomicLogType.OrderUpload, LogLevel = level, OrderId = orderId,
                    Message = $"log-list entry {level}", CreatedOnUtc = DateTime.UtcNow
                });
        }

        var page = await host.Http.GetStringAsync($"/Admin/EConomicOrder/Log?OrderId={order.Id}&LogLevelId={(int)EConomicLogLevel.Error}");
        var ids = LogRowIds(page);
        Assert.Equal(2, ids.Count);
        Assert.All(ids, id => Assert.Matches($"#{order.CustomOrderNumber}<", Row(page, $"log-{id}")));

        page = await SubmitAsync(page, $"log-delete-{ids[0]}");
        Assert.Equal(new[] { ids[1] }, LogRowIds(page));

        page = await SubmitAsync(page, "log-clear");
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
        var factory = host.Get<EConomicModelFactory>(scope);

        async Task<(bool, bool)> PdfAsync(int? draft, int? booked, string status)
        {
            var model = await factory.PrepareSyncModelAsync(new EConomicOrderSync
            {
                OrderId = 1, DraftInvoiceNumber = draft, BookedInvoiceNumber = booked, InvoiceStatus = status
            }, null, null, new List<EConomicRefundSync>());
            return (model.HasPdf, model.HasDraftPdf);
        }

        Assert.Equal((true, false), await PdfAsync(4, 10004, EConomicDefaults.StatusBooked));
        Assert.Equal((false, true), await PdfAsync(4, null, EConomicDefaults.StatusDraft));
        Assert.Equal((false, false), await PdfAsync(4, null, EConomicDefaults.StatusDeleted));
        Assert.Equal((false, false), await PdfAsync(null, null, null));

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
        var snapshot = await ConnectAsync();
        try
        {
            var booked = await PlaceOrderAsync("block-booked");
            await SaveRecordAsync(booked, record =>
            {
                record.Status = EConomicSyncStatus.Uploaded;
                (record.DraftInvoiceNumber, record.BookedInvoiceNumber, record.InvoiceStatus) = (90001, 990001, EConomicDefaults.StatusBooked);
            });
            var draft = await PlaceOrderAsync("block-draft");
            await SaveRecordAsync(draft, record =>
            {
                record.Status = EConomicSyncStatus.Uploaded;
                (record.DraftInvoiceNumber, record.InvoiceStatus) = (90002, EConomicDefaults.StatusDraft);
            });
            var voided = await PlaceOrderAsync("block-voided");
            await SaveRecordAsync(voided, record => record.Status = EConomicSyncStatus.Voided);
            var cancelled = await PlaceOrderAsync("block-cancelled");
            await PostAsync($"/Admin/Order/Cancel/{cancelled.Id}");
            var none = await PlaceOrderAsync("block-none");

            Assert.Equal(new[] { "economic-refresh-status", "economic-send-document" }, await ButtonsAsync(booked));
            Assert.Equal(new[] { "economic-export-now", "economic-refresh-status" }, await ButtonsAsync(draft));
            Assert.Empty(await ButtonsAsync(voided));
            Assert.Empty(await ButtonsAsync(cancelled));
            Assert.Equal(new[] { "economic-export-now" }, await ButtonsAsync(none));

            await SaveAsync(settings => settings.Enabled = false);
            Assert.DoesNotContain("economic-block", await host.Http.GetStringAsync($"/Admin/Order/Edit/{none.Id}"));
            var page = await host.Http.GetStringAsync($"/Admin/Order/Edit/{booked.Id}");
            Assert.Equal("990001", Cell(page, "economic-booked-number"));
            Assert.Empty(await ButtonsAsync(booked));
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
    /// products) with the trigger "order paid" and booked invoices; returns the settings as they were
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
            settings.SyncRefunds = true;
            change?.Invoke(settings);
        });
        using (var scope = host.Scope())
            Assert.Equal(0, (await host.Get<IEConomicService>(scope).CreateMissingProductsAsync(0)).Failed);

        return snapshot;
    }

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
    /// Places an order through the host: two items with 25 % VAT
    /// </summary>
    private async Task<Order> PlaceOrderAsync(string name, int storeId = 1)
    {
        var email = $"{name}-{Guid.NewGuid():N}@example.dk";
        var address = new { FirstName = "Karen", LastName = "Hansen", Email = email, CountryCode = "DK", City = "Aarhus", Address1 = "Gade 1", ZipPostalCode = "8000" };
        var response = await host.Http.PostAsJsonAsync("/Admin/Order/Place", new
        {
            StoreId = storeId,
            Customer = new { Email = email, FirstName = "Karen", LastName = "Hansen" },
            BillingAddress = address,
            Items = new[]
            {
                new { Sku = "KOP", Name = "Kop", Quantity = 2, UnitPriceInclTax = 125m, VatRate = 25m },
                new { Sku = "TALLERKEN", Name = "Tallerken", Quantity = 1, UnitPriceInclTax = 99.95m, VatRate = 25m }
            },
            PaymentMethodSystemName = "Payments.CheckMoneyOrder"
        });
        response.EnsureSuccessStatusCode();
        var id = (await response.Content.ReadFromJsonAsync<JsonObject>())!["order"]!["id"]!.GetValue<int>();
        using var scope = host.Scope();
        return await host.Get<IOrderService>(scope).GetOrderByIdAsync(id);
    }

    /// <summary>
    /// Places an order, marks it paid and books its invoice through the plug-in's manual export
    /// </summary>
    private async Task<Order> PlaceExportedOrderAsync(string name)
    {
        var order = await PlaceOrderAsync(name);
        await PostAsync($"/Admin/Order/MarkAsPaid/{order.Id}");
        using (var scope = host.Scope())
        {
            var (record, result) = await host.Get<IEConomicService>(scope).ExportOrderManuallyAsync(order.Id);
            Assert.True(record?.BookedInvoiceNumber != null, result.ErrorMessage);
        }
        return order;
    }

    private async Task SaveRecordAsync(Order order, Action<EConomicOrderSync> change)
    {
        using var scope = host.Scope();
        var service = host.Get<IEConomicOrderSyncService>(scope);
        var record = await service.GetOrCreateAsync(order, EConomicSyncStatus.Pending, UploadSource.Manual);
        change(record);
        await service.UpdateAsync(record);
    }

    private async Task PostAsync(string url)
    {
        (await host.Http.PostAsync(url, null)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Posts the page's form with the given id: its hidden fields (with the anti-forgery token) and the given
    /// values; returns the page it ends on
    /// </summary>
    private async Task<string> SubmitAsync(string page, string formId, Dictionary<string, string> values = null)
    {
        var form = Regex.Match(page, $"<form id=\"{formId}\"[^>]*action=\"([^\"]+)\"[^>]*>(.*?)</form>", RegexOptions.Singleline);
        Assert.True(form.Success, $"form {formId}");
        var fields = Regex.Matches(form.Groups[2].Value, "<input[^>]*type=\"hidden\"[^>]*>")
            .Select(input => (Name: Attribute(input.Value, "name"), Value: Attribute(input.Value, "value")))
            .Where(field => field.Name != null && (values == null || !values.ContainsKey(field.Name)))
            .Select(field => new KeyValuePair<string, string>(field.Name, field.Value ?? ""))
            .Concat(values ?? new Dictionary<string, string>());
        var response = await host.Http.PostAsync(WebUtility.HtmlDecode(form.Groups[1].Value), new FormUrlEncodedContent(fields));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    private static string Attribute(string tag, string name)
    {
        var match = Regex.Match(tag, $"\\s{name}=\"([^\"]*)\"");
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
    }

    private static string Token(string page) =>
        Attribute(Regex.Match(page, "<input[^>]*name=\"__RequestVerificationToken\"[^>]*>").Value, "value");

    private static string Cell(string page, string id) =>
        WebUtility.HtmlDecode(Regex.Match(page, $"<td id=\"{id}\">(.*?)</td>", RegexOptions.Singleline).Groups[1].Value.Trim());

    private static string Href(string page, string id) => Attribute(Regex.Match(page, $"<a id=\"{id}\"[^>]*>").Value, "href");

    private static string Row(string page, string id) => Regex.Match(page, $"<tr id=\"{id}\">(.*?)</tr>", RegexOptions.Singleline).Groups[1].Value;

    private static List<string> LogRowIds(string page) =>
        Regex.Matches(page, "<tr id=\"log-(\\d+)\">").Select(match => match.Groups[1].Value).ToList();

    /// <summary>
    /// The ids of the forms of the order page's e-conomic buttons, in page order
    /// </summary>
    private async Task<string[]> ButtonsAsync(Order order)
    {
        var page = await host.Http.GetStringAsync($"/Admin/Order/Edit/{order.Id}");
        return Regex.Matches(page, "<form id=\"(economic-(?:export-now|refresh-status|send-document|refund-send-\\d+))\"")
            .Select(match => match.Groups[1].Value).ToArray();
    }

    private async Task<EConomicOrderSync> RecordAsync(int orderId)
    {
        using var scope = host.Scope();
        return await host.Get<IEConomicOrderSyncService>(scope).GetByOrderIdAsync(orderId);
    }

    private async Task<IList<EConomicRefundSync>> RefundsAsync(int orderId)
    {
        using var scope = host.Scope();
        return await host.Get<IEConomicOrderSyncService>(scope).GetRefundsByOrderIdAsync(orderId);
    }

    /// <summary>
    /// The attachment names of the queued e-mails to the order's billing address, one per e-mail
    /// </summary>
    private async Task<List<(int Id, string Attachment)>> EmailsToAsync(Order order)
    {
        using var scope = host.Scope();
        var to = (await host.Get<IAddressService>(scope).GetAddressByIdAsync(order.BillingAddressId)).Email;
        return (await host.Get<IRepository<QueuedEmail>>(scope).GetAllAsync())
            .Where(email => email.To == to).Select(email => (email.Id, email.AttachmentFileName)).ToList();
    }

    private async Task<JsonNode> BookedAsync(Order order)
    {
        using var standIn = new HttpClient();
        var state = (await standIn.GetFromJsonAsync<JsonObject>($"{host.EConomicUrl}/stand-in/state"))!;
        return Assert.Single(state["booked"]!.AsArray(), item => item!["references"]?["other"]?.GetValue<string>() == order.CustomOrderNumber)!;
    }

    #endregion
}
