using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.EConomicIntegration;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Orders;

namespace EConomicIntegration.Tests;

/// <summary>
/// An item of an order placed through the host
/// </summary>
public record PlacedItem(string Sku, string Name, int Quantity, decimal UnitPriceInclTax, decimal VatRate);

/// <summary>
/// The steps the tests take through the host, the plug-in and the e-conomic stand-in
/// </summary>
public static class PluginSteps
{
    private const string SettingsPrefix = "economicintegrationsettings.";

    #region Settings

    /// <summary>
    /// The plug-in's settings of all stores as they stand, by id
    /// </summary>
    public static async Task<IDictionary<int, string>> SettingsSnapshotAsync(this HostFixture host)
    {
        using var scope = host.Scope();
        return (await host.Get<IRepository<Setting>>(scope).GetAllAsync())
            .Where(setting => setting.Name.StartsWith(SettingsPrefix)).ToDictionary(setting => setting.Id, setting => setting.Value);
    }

    /// <summary>
    /// Puts the plug-in's settings back as they were in the snapshot and drops the cached settings and lookups
    /// </summary>
    public static async Task RestoreSettingsAsync(this HostFixture host, IDictionary<int, string> snapshot)
    {
        using var scope = host.Scope();
        var repository = host.Get<IRepository<Setting>>(scope);
        foreach (var setting in (await repository.GetAllAsync()).Where(setting => setting.Name.StartsWith(SettingsPrefix)))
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

    public static async Task<EConomicIntegrationSettings> LoadSettingsAsync(this HostFixture host, int storeId = 0)
    {
        using var scope = host.Scope();
        return await host.Get<ISettingService>(scope).LoadSettingAsync<EConomicIntegrationSettings>(storeId);
    }

    /// <summary>
    /// Changes the settings of all stores
    /// </summary>
    public static async Task SaveSettingsAsync(this HostFixture host, Action<EConomicIntegrationSettings> change)
    {
        using var scope = host.Scope();
        var settingService = host.Get<ISettingService>(scope);
        var settings = await settingService.LoadSettingAsync<EConomicIntegrationSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings, 0);
        await settingService.ClearCacheAsync();
    }

    #endregion

    #region Connection

    /// <summary>
    /// Saves the stand-in's tokens for all stores and runs the plug-in's connection test, which must pass
    /// </summary>
    public static async Task TestConnectionToStandInAsync(this HostFixture host)
    {
        await host.SaveSettingsAsync(settings =>
        {
            settings.AppSecretToken = HostFixture.Secret;
            settings.AgreementGrantToken = HostFixture.Grant;
            settings.UseDemoAgreement = false;
        });
        using var scope = host.Scope();
        Assert.Null((await host.Get<IEConomicService>(scope).TestConnectionAsync(0)).Error);
    }

    /// <summary>
    /// Connects all stores to the stand-in's agreement through the plug-in (settings, test connection, generic
    /// products) with the trigger "order paid", booked invoices and synced refunds, and the given changes;
    /// returns the settings as they were
    /// </summary>
    public static async Task<IDictionary<int, string>> ConnectAsync(this HostFixture host, Action<EConomicIntegrationSettings> change = null)
    {
        var snapshot = await host.SettingsSnapshotAsync();
        await host.TestConnectionToStandInAsync();
        await host.SaveSettingsAsync(settings =>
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

    #endregion

    #region Orders

    /// <summary>
    /// Two items with 25 % VAT: 2 x 125.00 and 1 x 99.95
    /// </summary>
    public static readonly PlacedItem[] CupsAndPlate =
    [
        new("KOP", "Kop", 2, 125m, 25m),
        new("TALLERKEN", "Tallerken", 1, 99.95m, 25m)
    ];

    /// <summary>
    /// Places an order through the host for a new customer (the name starts the customer's e-mail); the items are
    /// <see cref="CupsAndPlate"/> unless others are given
    /// </summary>
    public static async Task<Order> PlaceOrderAsync(this HostFixture host, string name, int storeId = 1, bool withShipping = false,
        string paymentMethod = "Payments.CheckMoneyOrder", PlacedItem[] items = null)
    {
        var email = $"{name}-{Guid.NewGuid():N}@example.dk";
        var address = new { FirstName = "Karen", LastName = "Hansen", Email = email, CountryCode = "DK", City = "Aarhus", Address1 = "Gade 1", ZipPostalCode = "8000" };
        var response = await host.Http.PostAsJsonAsync("/Admin/Order/Place", new
        {
            StoreId = storeId,
            Customer = new { Email = email, FirstName = "Karen", LastName = "Hansen" },
            BillingAddress = address,
            ShippingAddress = withShipping ? address : null,
            Items = items ?? CupsAndPlate,
            ShippingInclTax = withShipping ? 49m : 0m,
            ShippingExclTax = withShipping ? 39.2m : 0m,
            ShippingMethod = withShipping ? "GLS" : null,
            PaymentMethodSystemName = paymentMethod
        });
        response.EnsureSuccessStatusCode();
        var id = (await response.Content.ReadFromJsonAsync<JsonObject>())!["order"]!["id"]!.GetValue<int>();
        return await host.OrderAsync(id);
    }

    public static async Task<Order> OrderAsync(this HostFixture host, int id)
    {
        using var scope = host.Scope();
        return await host.Get<IOrderService>(scope).GetOrderByIdAsync(id);
    }

    /// <summary>
    /// Posts to one of the host's endpoints (with the body as JSON, if any), which must succeed
    /// </summary>
    public static async Task PostAsync(this HostFixture host, string path, object body = null)
    {
        var response = body == null ? await host.Http.PostAsync(path, null) : await host.Http.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Refunds the amount of the order through the host, or all of it
    /// </summary>
    public static Task RefundAsync(this HostFixture host, int orderId, decimal? amount) =>
        host.PostAsync($"/Admin/Order/Refund/{orderId}", amount == null ? null : new { amount });

    /// <summary>
    /// The plug-in's export run, as the scheduled task makes it
    /// </summary>
    public static async Task<EConomicRunResult> RunExportAsync(this HostFixture host)
    {
        using var scope = host.Scope();
        return await host.Get<IEConomicService>(scope).ExportOrdersAsync(null, true);
    }

    public static async Task<EConomicOrderSync> SyncRecordAsync(this HostFixture host, int orderId)
    {
        using var scope = host.Scope();
        return await host.Get<IEConomicOrderSyncService>(scope).GetByOrderIdAsync(orderId);
    }

    public static async Task<IList<EConomicRefundSync>> RefundRecordsAsync(this HostFixture host, int orderId)
    {
        using var scope = host.Scope();
        return await host.Get<IEConomicOrderSyncService>(scope).GetRefundsByOrderIdAsync(orderId);
    }

    #endregion

    #region Stand-in

    public static async Task<JsonObject> StandInStateAsync(this HostFixture host)
    {
        using var standIn = new HttpClient();
        return (await standIn.GetFromJsonAsync<JsonObject>($"{host.EConomicUrl}/stand-in/state"))!;
    }

    /// <summary>
    /// The booked invoice of the order in the stand-in (found by its reference, the order number)
    /// </summary>
    public static async Task<JsonNode> BookedInvoiceAsync(this HostFixture host, Order order, bool required = true)
    {
        var invoice = (await host.StandInStateAsync())["booked"]!.AsArray()
            .SingleOrDefault(item => item!["references"]?["other"]?.GetValue<string>() == order.CustomOrderNumber);
        if (required)
            Assert.NotNull(invoice);
        return invoice;
    }

    /// <summary>
    /// Registers a payment of the booked invoice (or credit note) in the stand-in, as if made in e-conomic
    /// </summary>
    public static async Task RegisterPaymentInStandInAsync(this HostFixture host, int bookedInvoiceNumber, decimal amount)
    {
        using var standIn = new HttpClient();
        (await standIn.PostAsJsonAsync($"{host.EConomicUrl}/stand-in/invoices/booked/{bookedInvoiceNumber}/payments",
            new { amount })).EnsureSuccessStatusCode();
    }

    #endregion

    #region Pages and forms

    /// <summary>
    /// Posts a form of the page as a browser would (its fields as they stand with its anti-forgery token, the
    /// given changes, the pressed button if it has a name); form is the form's id, or "action:" and its action.
    /// Returns the page it ends on.
    /// </summary>
    public static async Task<string> PostFormAsync(this HostFixture host, string page, string form, string button = null,
        params (string Name, string Value)[] changes)
    {
        var match = Regex.Matches(page, "<form\\b([^>]*)>(.*?)</form>", RegexOptions.Singleline)
            .FirstOrDefault(m => form.StartsWith("action:") ? Attribute(m.Groups[1].Value, "action") == form[7..] : Attribute(m.Groups[1].Value, "id") == form);
        Assert.True(match != null, $"form {form}");
        var html = match.Groups[2].Value;
        var fields = new List<KeyValuePair<string, string>>();
        foreach (Match input in Regex.Matches(html, "<input\\b([^>]*)>"))
        {
            var attributes = input.Groups[1].Value;
            if (Attribute(attributes, "name") is not { } name)
                continue;
            if (Attribute(attributes, "type") is not ("checkbox" or "radio") || attributes.Contains("checked=\"checked\""))
                fields.Add(new(name, Attribute(attributes, "value") ?? string.Empty));
        }
        foreach (Match select in Regex.Matches(html, "<select\\b([^>]*)>(.*?)</select>", RegexOptions.Singleline))
        {
            var options = Regex.Matches(select.Groups[2].Value, "<option\\b([^>]*)>").Select(option => option.Groups[1].Value).ToList();
            var selected = options.Where(option => option.Contains("selected=\"selected\"")).ToList();
            if (selected.Count == 0 && !select.Groups[1].Value.Contains("multiple") && options.Count > 0)
                selected.Add(options[0]);
            fields.AddRange(selected.Select(option => new KeyValuePair<string, string>(Attribute(select.Groups[1].Value, "name"), Attribute(option, "value"))));
        }
        foreach (Match textarea in Regex.Matches(html, "<textarea\\b([^>]*)>(.*?)</textarea>", RegexOptions.Singleline))
            fields.Add(new(Attribute(textarea.Groups[1].Value, "name"), WebUtility.HtmlDecode(textarea.Groups[2].Value.TrimStart('\r', '\n'))));

        foreach (var (name, value) in changes)
        {
            fields.RemoveAll(field => field.Key == name);
            fields.Add(new(name, value));
        }
        if (button != null)
            fields.Add(new(button, button));

        var response = await host.Http.PostAsync(Attribute(match.Groups[1].Value, "action"), new FormUrlEncodedContent(fields));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The value of an attribute of an HTML tag (or of its attributes alone), decoded; null when it has none
    /// </summary>
    public static string Attribute(string tag, string name)
    {
        var match = Regex.Match(tag, $"(?:^|\\s){name}=\"([^\"]*)\"");
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
    }

    /// <summary>
    /// The page's anti-forgery token, as its forms post it
    /// </summary>
    public static string AntiForgeryToken(string page) =>
        Attribute(Regex.Match(page, "<input[^>]*name=\"__RequestVerificationToken\"[^>]*>").Value, "value");

    #endregion
}
