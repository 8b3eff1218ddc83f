/*
 * Tests the plug-in's admin settings pages over HTTP through the host. Each test takes a settings
 * snapshot, then switches the admin's store scope with ScopeAsync, whose answer is used as the
 * configure page's HTML. It posts forms with host.PostFormAsync and reads the pages with small
 * regex helpers. Scope 0 is all stores, and a store scope keeps only the settings whose override
 * box is checked. RestoreAsync resets the scope to all stores and then restores the snapshot, so
 * the next test starts on all stores with the old settings.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.EConomicIntegration;
using Nop.Core.Domain.Configuration;
using Nop.Data;
using Nop.Services.Localization;
using static EConomicIntegration.Tests.PluginSteps;

namespace EConomicIntegration.Tests;

/// <summary>
/// The settings page as an admin uses it: the page is fetched, its form filled in and posted with its anti-forgery token.
/// </summary>
[Collection("host")]
public class SettingsTests(HostFixture host)
{
    private const string ConfigureUrl = "/Admin/EConomicSettings/Configure";

    /// <summary>
    /// Saving 0 upload attempts for all stores shows 1 afterwards. A store-2 save with only the
    /// heading override writes one setting row for store 2, while store 1 and all stores keep the
    /// shared heading.
    /// </summary>
    [Fact]
    public async Task Saving_keeps_a_store_override_apart_and_saves_max_upload_attempts_0_as_1()
    {
        var snapshot = await host.SettingsSnapshotAsync();
        try
        {
            var page = await host.PostFormAsync(await ScopeAsync(0), "configure-form", "save",
                ("NotesHeading", "Heading for all stores"), ("MaxUploadAttempts", "0"));
            Assert.Equal("Heading for all stores", InputValue(page, "NotesHeading"));
            Assert.Equal("1", InputValue(page, "MaxUploadAttempts"));
            // The regex needs a nonzero digit right after the e-mail template id text.
            Assert.Matches(@"e-mail template id [1-9]", page);

            page = await host.PostFormAsync(await ScopeAsync(2), "configure-form", "save",
                ("NotesHeading", "Heading for store 2"), ("NotesHeading_OverrideForStore", "true"));
            Assert.Equal("Heading for store 2", InputValue(page, "NotesHeading"));
            // MaxUploadAttempts shows the all-stores value 1 in store 2 because it was not
            // overridden there.
            Assert.Equal("1", InputValue(page, "MaxUploadAttempts"));
            Assert.Equal(new[] { "NotesHeading_OverrideForStore" }, CheckedOverrides(page));

            Assert.Equal("Heading for all stores", InputValue(await ScopeAsync(1), "NotesHeading"));
            Assert.Equal("Heading for all stores", InputValue(await ScopeAsync(0), "NotesHeading"));
            using var scope = host.Scope();
            // Only the overridden setting is stored with StoreId 2, and setting names are compared
            // in lower case with the settings prefix.
            Assert.Equal(new[] { "economicintegrationsettings.notesheading" }, (await host.Get<IRepository<Setting>>(scope).GetAllAsync())
                .Where(setting => setting.StoreId == 2 && setting.Name.StartsWith("economicintegrationsettings."))
                .Select(setting => setting.Name));
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    /// <summary>
    /// Both the trial extension and a serial number registration must be refused by the licence
    /// server. That leaves the licence status at BadSerialNumber and a warning on the admin
    /// warnings page.
    /// </summary>
    [Fact]
    public async Task Extend_trial_and_a_serial_number_end_in_the_licence_servers_refusal()
    {
        var snapshot = await host.SettingsSnapshotAsync();
        try
        {
            await ScopeAsync(0);
            // ExtendTrial is a GET, and the page it answers with carries the notifications checked
            // below.
            var page = await host.Http.GetStringAsync("/Admin/EConomicSettings/ExtendTrial");
            Assert.Contains(Notifications(page, "error"), text => text.Contains("refused the request (trial)"));
            Assert.DoesNotContain(Notifications(page, "success"), text => text.StartsWith("Trial period"));

            page = await host.PostFormAsync(await ScopeAsync(0), "configure-form", "save", ("SerialNumber", "TEST-0000-0000"));
            Assert.Contains(Notifications(page, "error"), text => text.Contains("refused the request (register)"));
            using (var scope = host.Scope())
                Assert.Equal(LicenseStatus.BadSerialNumber, await host.Get<TestDataPlugin>(scope).GetLicenseStatusAsync());

            Assert.Contains("The licence server refused the request", await host.Http.GetStringAsync("/Admin/Common/Warnings"));
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    [Fact]
    public async Task Restore_resources_brings_back_an_edited_resource_and_the_debug_log_is_written_downloaded_and_cleared()
    {
        const string key = "Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.NotesHeading";
        var snapshot = await host.SettingsSnapshotAsync();
        try
        {
            using (var scope = host.Scope())
                await host.Get<ILocalizationService>(scope).AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [key] = "Edited" });
            // After the resource was changed to Edited, restoring the defaults must bring the
            // label text back.
            var page = await host.PostFormAsync(await ScopeAsync(0), "action:/Admin/EConomicSettings/RestoreDefaultResources", null);
            Assert.Contains("<label for=\"NotesHeading\">Notes heading</label>", page);

            // Turning on showDebugInfo first makes the connection test write its requests to the
            // log, which must then contain a call to /self.
            page = await host.PostFormAsync(page, "configure-form", "save", ("showDebugInfo", "true"));
            await host.PostFormAsync(page, "configure-form", "testconnection", ("AppSecretToken", HostFixture.Secret), ("AgreementGrantToken", HostFixture.Grant));
            var log = await host.Http.GetAsync("/Admin/EConomicSettings/GetLogFile");
            Assert.Equal("text/plain", log.Content.Headers.ContentType?.MediaType);
            Assert.Contains("/self", await log.Content.ReadAsStringAsync());

            // without following the redirects: the settings page they lead to may log its own requests again
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(host.BaseUrl) };
            // ClearLogFile answers with a redirect, and GetLogFile afterwards also redirects
            // instead of returning a file.
            Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Admin/EConomicSettings/ClearLogFile")).StatusCode);
            log = await client.GetAsync("/Admin/EConomicSettings/GetLogFile");
            Assert.Equal(HttpStatusCode.Redirect, log.StatusCode);
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    /// <summary>
    /// Puts the plug-in's settings back as they were and the admin's store scope back on all stores.
    /// </summary>
    private async Task RestoreAsync(IDictionary<int, string> snapshot)
    {
        // The scope is reset before the snapshot is restored, so the admin session is left on all
        // stores.
        await ScopeAsync(0);
        await host.RestoreSettingsAsync(snapshot);
    }

    #region Pages and forms

    private async Task<string> ScopeAsync(int storeId)
    {
        // The returnUrl points back at the configure page, and callers use the returned string as
        // that page.
        return await host.Http.GetStringAsync($"/Admin/Setting/ChangeStoreScopeConfiguration?storeid={storeId}&returnUrl={Uri.EscapeDataString(ConfigureUrl)}");
    }

    private static string InputValue(string page, string id)
    {
        // Takes the attributes of the first input whose id attribute equals id and reads its value
        // attribute.
        return Attribute(Regex.Match(page, $"<input\\b([^>]*\\sid=\"{id}\"[^>]*)>").Groups[1].Value, "value");
    }

    private static IList<string> CheckedOverrides(string page)
    {
        // Lists, in page order, the ids of checked inputs ending in _OverrideForStore, which are
        // the settings saved for the current store only.
        return Regex.Matches(page, "<input\\b([^>]*)>").Select(input => input.Groups[1].Value)
            .Where(attributes => attributes.Contains("checked=\"checked\"") && Attribute(attributes, "id")?.EndsWith("_OverrideForStore") == true)
            .Select(attributes => Attribute(attributes, "id")).ToList();
    }

    private static IList<string> Notifications(string page, string kind)
    {
        // Collects the HTML-decoded text of each element with class notification-kind, up to its
        // first '<', so any text after a nested tag is left out.
        return Regex.Matches(page, $"class=\"notification-{kind}\">([^<]*)<").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();
    }

    #endregion
}
