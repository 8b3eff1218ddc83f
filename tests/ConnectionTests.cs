using MelveVo.Plugin.Misc.EConomicIntegration;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Nop.Services.Configuration;

namespace EConomicIntegration.Tests;

/// <summary>
/// The connection jobs of the settings page, through the plug-in's service against the e-conomic stand-in:
/// the connection test and the creation of the missing generic products
/// </summary>
[Collection("host")]
public class ConnectionTests(HostFixture host)
{
    [Fact]
    public async Task Test_connection_saves_the_agreement_for_the_scope_a_wrong_grant_saves_nothing_and_a_new_agreement_detaches_the_shared_customer()
    {
        // Taken before any change and restored at the end even when an assertion fails.
        var snapshot = await host.SettingsSnapshotAsync();
        try
        {
            await host.SaveSettingsAsync(settings =>
            {
                settings.AppSecretToken = HostFixture.Secret;
                settings.AgreementGrantToken = "wrong-grant";
                settings.UseDemoAgreement = false;
                settings.AgreementNumber = 0;
                // 77 stands for a shared customer that the later change of agreement must clear.
                settings.SharedCustomerNumber = 77;
            });
            using (var scope = host.Scope())
            {
                // Scope 0 is tested, the all-stores scope; a failure returns no agreement and an
                // error carrying the HTTP status and the server's message.
                var (self, error) = await host.Get<IEConomicService>(scope).TestConnectionAsync(0);
                Assert.Null(self);
                Assert.Contains("401", error);
                Assert.Contains("The authentication tokens are not valid for this agreement", error);
            }
            var saved = await host.LoadSettingsAsync(0);
            // Nothing was written: the agreement number is still 0 and the company name empty,
            // with null counted as empty.
            Assert.Equal((0, ""), (saved.AgreementNumber, saved.CompanyName ?? ""));

            // Only the grant changes; the secret and the shared customer 77 stay as saved above.
            await host.SaveSettingsAsync(settings => settings.AgreementGrantToken = HostFixture.Grant);
            using (var scope = host.Scope())
            {
                var (self, error) = await host.Get<IEConomicService>(scope).TestConnectionAsync(0);
                Assert.Null(error);
                Assert.Equal(1234567, self.AgreementNumber);

                // saved for the scope tested (all stores), not as an override of one store
                Assert.False(await host.Get<ISettingService>(scope).SettingExistsAsync(saved, x => x.AgreementNumber, 1));
            }
            // Store 2 has no override, so it reads the values saved for all stores, including the
            // untouched shared customer 77.
            saved = await host.LoadSettingsAsync(2);
            Assert.Equal((1234567, "Stand-in Webshop ApS", "DKK", "Stand-in shop integration", 77),
                (saved.AgreementNumber, saved.CompanyName, saved.BaseCurrency, saved.ApplicationName, saved.SharedCustomerNumber));
            // The first successful connection stamps its creation time.
            Assert.NotNull(saved.ConnectionCreatedOnUtc);

            // the same connection, known before under another agreement number
            using (var scope = host.Scope())
                Assert.Null((await host.Get<IEConomicService>(scope).TestConnectionAsync(0, 7654321)).Error);
            // Passing 7654321 as the number known before makes 1234567 a new agreement, so the
            // shared customer 77 of the old one is reset to 0.
            Assert.Equal(0, (await host.LoadSettingsAsync(0)).SharedCustomerNumber);

            // the lists of a connection the server refuses carry the server's message
            await host.SaveSettingsAsync(settings => settings.AgreementGrantToken = "revoked-grant");
            using (var scope = host.Scope())
            {
                // The refusal does not throw; it shows up only as an error text, with empty
                // collections.
                var lists = await host.Get<IEConomicService>(scope).GetListsAsync(await host.LoadSettingsAsync(0), 0);
                Assert.Contains(lists.Errors, error => error.Contains("The authentication tokens are not valid for this agreement"));
                Assert.Empty(lists.Layouts);
            }
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }

    [Fact]
    public async Task Create_products_creates_the_missing_generic_products_in_the_chosen_groups_and_the_shared_customer_then_finds_them()
    {
        var snapshot = await host.SettingsSnapshotAsync();
        try
        {
            // product numbers of this test alone, so products other tests created do not count
            var prefix = "CT" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant() + "-";
            await host.TestConnectionToStandInAsync();
            await host.SaveSettingsAsync(settings =>
            {
                // Group 1 takes the products with VAT and group 2 those without; the map asserted
                // below checks this split.
                settings.ProductGroupNumberVat = 1;
                settings.ProductGroupNumberNoVat = 2;
                settings.UnitNumber = 1;
                settings.CustomerMode = CustomerMode.SharedCustomer;
                // 0 means no shared customer yet, so the creation must also create one.
                settings.SharedCustomerNumber = 0;
                settings.ProductNumberGoods = prefix + "VARE";
                settings.ProductNumberGoodsNoVat = prefix + "VARE-0";
                settings.ProductNumberShipping = prefix + "FRAGT";
                settings.ProductNumberPaymentFee = prefix + "GEBYR";
                settings.ProductNumberGiftCard = prefix + "GAVEKORT";
                settings.ProductNumberRounding = prefix + "AFRUNDING";
            });

            using (var scope = host.Scope())
            {
                var service = host.Get<IEConomicService>(scope);
                // Six product numbers are set, and none exists under this fresh prefix, so all six
                // are missing.
                Assert.Equal(6, (await service.GetMissingProductsAsync(await host.LoadSettingsAsync(0), 0)).Count);
                var (created, existing, failed, _) = await service.CreateMissingProductsAsync(0);
                // The tuple reads created, existing, failed; the fourth item is not checked.
                Assert.Equal((6, 0, 0), (created, existing, failed));
                Assert.Empty(await service.GetMissingProductsAsync(await host.LoadSettingsAsync(0), 0));
            }

            var state = await host.StandInStateAsync();
            var groups = state["products"]!.AsArray()
                .Where(product => product!["productNumber"]!.GetValue<string>().StartsWith(prefix))
                .ToDictionary(product => product!["productNumber"]!.GetValue<string>()[prefix.Length..],
                    product => product!["productGroup"]!["productGroupNumber"]!.GetValue<int>());
            Assert.Equal(new Dictionary<string, int>
            {
                ["VARE"] = 1, ["FRAGT"] = 1, ["GEBYR"] = 1, ["VARE-0"] = 2, ["GAVEKORT"] = 2, ["AFRUNDING"] = 2
            }, groups);
            var sharedCustomerNumber = (await host.LoadSettingsAsync(1)).SharedCustomerNumber;
            Assert.Contains(state["customers"]!.AsArray(), customer => customer!["customerNumber"]!.GetValue<int>() == sharedCustomerNumber);
            // Counted so the second run can be shown to create no further customer.
            var customers = state["customers"]!.AsArray().Count;

            // a second run, with the cached lookups dropped ("reload lists"), finds them all in e-conomic
            using (var scope = host.Scope())
            {
                var service = host.Get<IEConomicService>(scope);
                await service.ClearCacheAsync();
                var (created, existing, failed, _) = await service.CreateMissingProductsAsync(0);
                Assert.Equal((0, 6, 0), (created, existing, failed));
            }
            // The shared customer number is kept and the customer count is unchanged, so the
            // existing customer is reused.
            Assert.Equal(sharedCustomerNumber, (await host.LoadSettingsAsync(0)).SharedCustomerNumber);
            Assert.Equal(customers, (await host.StandInStateAsync())["customers"]!.AsArray().Count);
        }
        finally
        {
            await host.RestoreSettingsAsync(snapshot);
        }
    }
}
