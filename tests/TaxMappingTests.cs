/*
 * Integration tests against a shared host: one inserts three tax mappings through the mapping
 * service, checks which VAT zone ResolveAsync picks for given store, country and flag inputs, then
 * deletes them; the other posts the admin create form with VAT zone zero and expects validation
 * errors and an empty mapping store.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;

namespace EConomicIntegration.Tests;

[Collection("host")]
public class TaxMappingTests(HostFixture host)
{
    private const int Germany = 2;

    [Fact]
    public async Task Resolve_matches_store_country_and_customer_type_or_any_first_by_display_order()
    {
        using var scope = host.Scope();
        var service = host.Get<IEConomicTaxMappingService>(scope);
        var mappings = new[]
        {
            new EConomicTaxMapping { CountryId = Germany, CustomerType = CustomerType.Business, VatZoneNumber = 2, DisplayOrder = 1 },
            new EConomicTaxMapping { CustomerType = CustomerType.Consumer, VatZoneNumber = 1, DisplayOrder = 2 },
            new EConomicTaxMapping { StoreId = 2, VatZoneNumber = 3, DisplayOrder = 0 }
        };
        foreach (var mapping in mappings)
            await service.InsertAsync(mapping);
        // The deletes sit in finally so a failed assertion leaves no mappings behind for the later
        // empty-store check.
        try
        {
            Assert.Equal(2, (await service.ResolveAsync(1, Germany, true))?.VatZoneNumber);
            // With false the Germany business mapping no longer applies, so the country-less
            // consumer mapping (zone 1) is expected.
            Assert.Equal(1, (await service.ResolveAsync(1, Germany, false))?.VatZoneNumber);
            // Another country with true matches nothing, since the only country-less
            // business-capable entry is limited to store 2.
            Assert.Null(await service.ResolveAsync(1, Germany + 1, true));
            // a store's "any" mapping with a lower display order comes first
            Assert.Equal(3, (await service.ResolveAsync(2, Germany, true))?.VatZoneNumber);
        }
        finally
        {
            foreach (var mapping in mappings)
                await service.DeleteAsync(mapping);
        }
    }

    [Fact]
    public async Task Create_without_vat_zone_shows_the_required_error_and_saves_nothing()
    {
        var response = await host.Http.PostAsync("/Admin/EConomicTaxMapping/Create", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["StoreId"] = "0", ["CountryId"] = Germany.ToString(), ["CustomerTypeId"] = "10", ["VatZoneNumber"] = "0", ["DisplayOrder"] = "0", ["save"] = ""
        }));
        var page = await response.Content.ReadAsStringAsync();

        Assert.Contains("validation-summary-errors", page);
        using var scope = host.Scope();
        // This holds only if no earlier test left mappings.
        Assert.Empty(await host.Get<IEConomicTaxMappingService>(scope).GetAllAsync());
    }
}
