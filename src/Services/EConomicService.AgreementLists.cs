using System.Globalization;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Infrastructure.Cache;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    /// <summary>
    /// Implementation of the e-conomic enhanced ERP integration service
    /// </summary>
    public partial class EConomicService : IEConomicService
    {
        #region Utilities

        private async Task<int> EffectiveStoreScopeAsync(EConomicIntegrationSettings settings, int storeScope)
        {
            if (storeScope == 0)
                return 0;

            bool overridden = await _settingService.SettingExistsAsync(settings, s => s.AgreementGrantToken, storeScope) ||
                              await _settingService.SettingExistsAsync(settings, s => s.UseDemoAgreement, storeScope);
            return overridden ? storeScope : 0;
        }

        #endregion

        #region List Lookups

        /// <summary>
        /// Gets the reference data the e-conomic admin settings pickers display; nothing is saved
        /// </summary>
        /// <param name="settings">Plugin settings</param>
        /// <param name="storeId">Store identifier, 0 for the shared connection</param>
        /// <returns>The reference data; base currency falls back to the settings value and payment terms to 0 when the self request fails</returns>
        public async Task<EConomicAgreementLists> GetListsAsync(EConomicIntegrationSettings settings, int storeId)
        {
            var lists = new EConomicAgreementLists
            {
                BaseCurrency = settings.BaseCurrency
            };

            if (!IsConnected(settings))
                return lists;

            var connection = CreateConnection(settings, storeId);

            //load the reference data an agreement choice depends on, cached per connection
            var (self, selfResponse) = await GetCachedSelfAsync(connection);
            if (self != null)
            {
                //keep the fallbacks when the self request did not yield usable values
                lists.BaseCurrency = self.Settings?.BaseCurrency ?? lists.BaseCurrency;
                lists.DefaultPaymentTermsNumber = int.TryParse(self.Settings?.DefaultPaymentTerm,
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var defaultPaymentTerms) ? defaultPaymentTerms : 0;
            }

            AddIfError(selfResponse, lists);
            if (selfResponse?.IsConnectionProblem == true)
                return lists;

            var (vatZones, vatZonesResponse) = await GetCachedListAsync(connection,
                EConomicCacheKeys.VatZonesCacheKey, _apiClient.GetVatZonesAsync);
            lists.VatZones = vatZones;
            AddIfError(vatZonesResponse, lists);

            var (layouts, layoutsResponse) = await GetCachedListAsync(connection,
                EConomicCacheKeys.LayoutsCacheKey, _apiClient.GetLayoutsAsync);
            lists.Layouts = layouts;
            AddIfError(layoutsResponse, lists);

            var (paymentTerms, paymentTermsResponse) = await GetCachedListAsync(connection,
                EConomicCacheKeys.PaymentTermsCacheKey, _apiClient.GetPaymentTermsAsync);
            lists.PaymentTerms = paymentTerms;
            AddIfError(paymentTermsResponse, lists);

            var (units, unitsResponse) = await GetCachedListAsync(connection,
                EConomicCacheKeys.UnitsCacheKey, _apiClient.GetUnitsAsync);
            lists.Units = units;
            AddIfError(unitsResponse, lists);

            //load the product groups and customer groups feeding the entity mapping pickers, cached per connection
            var (productGroups, productGroupsResponse) = await GetCachedListAsync(connection,
                EConomicCacheKeys.ProductGroupsCacheKey, _apiClient.GetProductGroupsAsync);
            lists.ProductGroups = productGroups;
            AddIfError(productGroupsResponse, lists);

            var (customerGroups, customerGroupsResponse) = await GetCachedListAsync(connection,
                EConomicCacheKeys.CustomerGroupsCacheKey, _apiClient.GetCustomerGroupsAsync);
            lists.CustomerGroups = customerGroups;
            AddIfError(customerGroupsResponse, lists);

            return lists;
        }

        #endregion
    }
}
