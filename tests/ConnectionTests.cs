using System.Net.Http.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.EConomicIntegration;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Nop.Core.Domain.Configuration;
using Nop.Data;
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
        var snapshot = await SnapshotAsync();
        try
        {
            await SaveAsync(settings =>
            {
                settings.AppSecretToken = HostFixture.Secret;
                settings.AgreementGrantToken = "wrong-grant";
                settings.UseDemoAgreement = false;
                settings.AgreementNumber = 0;
                settings.SharedCustomerNumber = 77;
            });
            using (var scope = host.Scope())
            {
                var (self, error) = await host.Get<IEConomicService>(scope).TestConnectionAsync(0);
                Assert.Null(self);
                Assert.Contains("401", error);
                Assert.Contains("The authentication tokens are not valid for this agreement", error);
            }
            var saved = await LoadAsync(0);
            Assert.Equal((0, ""), (saved.AgreementNumber, saved.CompanyName ?? ""));

            await SaveAsync(settings => settings.AgreementGrantToken = HostFixture.Grant);
            using (var scope = host.Scope())
            {
                var (self, error) = await host.Get<IEConomicService>(scope).TestConnectionAsync(0);
                Assert.Null(error);
                Assert.Equal(1234567, self.AgreementNumber);

                // saved for the scope tested (all stores), not as an override of one store
                Assert.False(await host.Get<ISettingService>(scope).SettingExistsAsync(saved, x => x.AgreementNumber, 1));
            }
            saved = await LoadAsync(2);
            Assert.Equal((1234567, "Stand-in Webshop ApS", "DKK", "Stand-in shop integration", 77),
                (saved.AgreementNumber, saved.CompanyName, saved.BaseCurrency, saved.ApplicationName, saved.SharedCustomerNumber));
            Assert.NotNull(saved.ConnectionCreatedOnUtc);

            // the same connection, known before under another agreement number
            using (var scope = host.Scope())
                Assert.Null((await host.Get<IEConomicService>(scope).TestConnectionAsync(0, 7654321)).Error);
            Assert.Equal(0, (await LoadAsync(0)).SharedCustomerNumber);

            // the lists of a connection the server refuses carry the server's message
            await SaveAsync(settings => settings.AgreementGrantToken = "revoked-grant");
            using (var scope = host.Scope())
            {
                var lists = await host.Get<IEConomicService>(scope).GetListsAsync(await LoadAsync(0), 0);
                Assert.Contains(lists.Errors, error => error.Contains("The authentication tokens are not valid for this agreement"));
                Assert.Empty(lists.Layouts);
            }
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    [Fact]
    public async Task Create_products_creates_the_missing_generic_products_in_the_chosen_groups_and_the_shared_customer_then_finds_them()
    {
        var snapshot = await SnapshotAsync();
        try
        {
            // product numbers of this test alone, so products other tests created do not count
            var prefix = "CT" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant() + "-";
            await SaveAsync(settings =>
            {
                settings.AppSecretToken = HostFixture.Secret;
                settings.AgreementGrantToken = HostFixture.Grant;
                settings.UseDemoAgreement = false;
            });
            using (var scope = host.Scope())
                Assert.Null((await host.Get<IEConomicService>(scope).TestConnectionAsync(0)).Error);
            await SaveAsync(settings =>
            {
                settings.ProductGroupNumberVat = 1;
                settings.ProductGroupNumberNoVat = 2;
                settings.UnitNumber = 1;
                settings.CustomerMode = CustomerMode.SharedCustomer;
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
                Assert.Equal(6, (await service.GetMissingProductsAsync(await LoadAsync(0), 0)).Count);
                var (created, existing, failed, _) = await service.CreateMissingProductsAsync(0);
                Assert.Equal((6, 0, 0), (created, existing, failed));
                Assert.Empty(await service.GetMissingProductsAsync(await LoadAsync(0), 0));
            }

            var state = await StateAsync();
            var groups = state["products"]!.AsArray()
                .Where(product => product!["productNumber"]!.GetValue<string>().StartsWith(prefix))
                .ToDictionary(product => product!["productNumber"]!.GetValue<string>()[prefix.Length..],
                    product => product!["productGroup"]!["productGroupNumber"]!.GetValue<int>());
            Assert.Equal(new Dictionary<string, int>
            {
                ["VARE"] = 1, ["FRAGT"] = 1, ["GEBYR"] = 1, ["VARE-0"] = 2, ["GAVEKORT"] = 2, ["AFRUNDING"] = 2
            }, groups);
            var sharedCustomerNumber = (await LoadAsync(1)).SharedCustomerNumber;
            Assert.Contains(state["customers"]!.AsArray(), customer => customer!["customerNumber"]!.GetValue<int>() == sharedCustomerNumber);
            var customers = state["customers"]!.AsArray().Count;

            // a second run, with the cached lookups dropped ("reload lists"), finds them all in e-conomic
            using (var scope = host.Scope())
            {
                var service = host.Get<IEConomicService>(scope);
                await service.ClearCacheAsync();
                var (created, existing, failed, _) = await service.CreateMissingProductsAsync(0);
                Assert.Equal((0, 6, 0), (created, existing, failed));
            }
            Assert.Equal(sharedCustomerNumber, (await LoadAsync(0)).SharedCustomerNumber);
            Assert.Equal(customers, (await StateAsync())["customers"]!.AsArray().Count);
        }
        finally
        {
            await RestoreAsync(snapshot);
        }
    }

    #region Helpers

    private async Task<EConomicIntegrationSettings> LoadAsync(int storeId)
    {
        using var scope = host.Scope();
        return await host.Get<ISettingService>(scope).LoadSettingAsync<EConomicIntegrationSettings>(storeId);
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

    private async Task<JsonObject> StateAsync()
    {
        using var client = new HttpClient();
        return await client.GetFromJsonAsync<JsonObject>($"{host.EConomicUrl}/stand-in/state");
    }

    private async Task<IDictionary<int, string>> SnapshotAsync()
    {
        using var scope = host.Scope();
        return (await host.Get<IRepository<Setting>>(scope).GetAllAsync())
            .Where(setting => setting.Name.StartsWith("economicintegrationsettings.")).ToDictionary(setting => setting.Id, setting => setting.Value);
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

    #endregion
}
