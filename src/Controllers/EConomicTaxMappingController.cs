/*
 * Admin pages to list, create, edit and delete the tax mappings stored by the tax mapping service,
 * where each mapping pairs a store, country and customer type with an e-conomic VAT zone and
 * product group number. Every action needs the manage-settings permission. The form and grid pages
 * fetch the VAT zone and product group lists through PrepareLookupListsAsync, so labels and
 * dropdowns reflect what that lookup returns. Posted forms are checked for a positive VAT zone,
 * copied onto the entity by MapModel and saved. A failed post rebuilds the dropdowns before the
 * form is shown again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Models;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using DomainCustomerType = MelveVo.Plugin.Misc.EConomicIntegration.Domain.CustomerType;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Controllers
{
    public class EConomicTaxMappingController : BaseAdminController
    {
        private readonly ICountryService _countryService;
        private readonly IEConomicService _economicService;
        private readonly IEConomicTaxMappingService _taxMappingService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        /// <summary>
        /// Only used to fetch the licence message that PrepareLicenseWarningAsync shows as an error
        /// notification.
        /// </summary>
        private readonly TestDataPlugin _pluginController;

        public EConomicTaxMappingController(
            ICountryService countryService,
            IEConomicService economicService,
            IEConomicTaxMappingService taxMappingService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            ISettingService settingService,
            IStoreContext storeContext,
            IStoreService storeService,
            TestDataPlugin testDataPlugin)
        {
            _countryService = countryService;
            _economicService = economicService;
            _taxMappingService = taxMappingService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _settingService = settingService;
            _storeContext = storeContext;
            _storeService = storeService;
            _pluginController = testDataPlugin;
        }

        /// <summary>
        /// Builds the plugin's Razor path, e.g. "List" gives
        /// "~/Plugins/Misc.EConomicIntegration/Views/EConomicTaxMapping/List.cshtml".
        /// </summary>
        private static string GetViewPath(string viewName) => "~/Plugins/Misc.EConomicIntegration/Views/EConomicTaxMapping/" + viewName + ".cshtml";

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> List()
        {
            // The GET returns only the empty search model and page size; the grid rows come from
            // the POST overload below.
            EConomicTaxMappingSearchModel searchModel = new();
            searchModel.SetGridPageSize();

            await PrepareLicenseWarningAsync();

            return View(GetViewPath("List"), searchModel);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> List(EConomicTaxMappingSearchModel searchModel)
        {
            // The texts and lookup lists are fetched once per request and shared by every row that
            // ToModel converts, instead of once per mapping.
            string anyText = await _localizationService.GetResourceAsync("Admin.MelveVo.EConomicIntegration.Settings.Any");
            string automaticText = await _localizationService.GetResourceAsync("Admin.MelveVo.EConomicIntegration.Settings.ProductGroupNumber.Automatic");
            EConomicAgreementLists lists = await PrepareLookupListsAsync();

            // The grid's page number is shifted down by one before being passed as the page index,
            // so grid page 1 is sent as 0.
            IPagedList<EConomicTaxMapping> mappings = await _taxMappingService.GetAllAsync(
                searchModel.Page - 1,
                searchModel.PageSize
            );

            // ToModel runs for each mapping on the current page and resolves store and country
            // names with one lookup per row.
            EConomicTaxMappingListModel model = await new EConomicTaxMappingListModel().PrepareToGridAsync(
                searchModel, mappings, () => mappings.SelectAwait(async mapping => await ToModel(mapping, anyText, automaticText, lists))
            );

            return Json(model);
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Create()
        {
            EConomicTaxMappingModel model = new();

            await PrepareModelAsync(model);
            await PrepareLicenseWarningAsync();

            return View(GetViewPath("Create"), model);
        }

        [HttpPost]
        [ParameterBasedOnFormName("save-continue", "continueEditing")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Create(EConomicTaxMappingModel model, bool continueEditing)
        {
            // A VAT zone is required: zero or a negative number adds a model-level error, so
            // nothing is saved and the form is shown again.
            if (model.VatZoneNumber <= 0)
                ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync("Admin.MelveVo.EConomicIntegration.TaxMapping.Fields.VatZoneNumber.Required"));

            if (ModelState.IsValid)
            {
                EConomicTaxMapping entity = new();
                // MapModel normalises the posted values, so an undefined customer type or a
                // negative product group is stored as 0.
                MapModel(entity, model);

                await _taxMappingService.InsertAsync(entity);
                _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.MelveVo.EConomicIntegration.TaxMapping.Added"));

                // With "save-continue" the user goes to Edit for the entity's Id after the insert;
                // otherwise back to the list.
                return continueEditing
                    ? RedirectToAction("Edit", new { id = entity.Id })
                    : RedirectToAction("List");
            }

            // Posted models carry no dropdown contents, so the lists must be rebuilt before
            // redisplaying the form. The licence warning is not repeated here.
            await PrepareModelAsync(model);
            return View(GetViewPath("Create"), model);
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Edit(int id)
        {
            EConomicTaxMapping entity = await _taxMappingService.GetByIdAsync(id);
            // An unknown id sends the user back to the list without any notification.
            if (entity == null)
                return RedirectToAction("List");

            // Only the stored fields are copied; display names and dropdowns are filled by
            // PrepareModelAsync.
            EConomicTaxMappingModel model = new()
            {
                Id = entity.Id,
                StoreId = entity.StoreId,
                CountryId = entity.CountryId,
                CustomerTypeId = entity.CustomerTypeId,
                VatZoneNumber = entity.VatZoneNumber,
                ProductGroupNumber = entity.ProductGroupNumber,
                DisplayOrder = entity.DisplayOrder
            };

            await PrepareModelAsync(model);
            await PrepareLicenseWarningAsync();

            return View(GetViewPath("Edit"), model);
        }

        [HttpPost]
        [ParameterBasedOnFormName("save-continue", "continueEditing")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Edit(EConomicTaxMappingModel model, bool continueEditing)
        {
            // The entity is loaded before validation, so an id that no longer exists redirects to
            // the list even when the form is invalid.
            EConomicTaxMapping entity = await _taxMappingService.GetByIdAsync(model.Id);
            if (entity == null)
                return RedirectToAction("List");

            if (model.VatZoneNumber <= 0)
                ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync("Admin.MelveVo.EConomicIntegration.TaxMapping.Fields.VatZoneNumber.Required"));

            if (ModelState.IsValid)
            {
                MapModel(entity, model);

                await _taxMappingService.UpdateAsync(entity);
                _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.MelveVo.EConomicIntegration.TaxMapping.Updated"));

                return continueEditing
                    ? RedirectToAction("Edit", new { id = entity.Id })
                    : RedirectToAction("List");
            }

            await PrepareModelAsync(model);
            return View(GetViewPath("Edit"), model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Delete(int id)
        {
            // A missing entity is treated as already deleted: the user is redirected to the list
            // with no message.
            EConomicTaxMapping entity = await _taxMappingService.GetByIdAsync(id);
            if (entity == null)
                return RedirectToAction("List");

            await _taxMappingService.DeleteAsync(entity);
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.MelveVo.EConomicIntegration.TaxMapping.Deleted"));

            return RedirectToAction("List");
        }

        private async Task PrepareLicenseWarningAsync()
        {
            // An empty or null text means there is nothing to warn about, and no notification is
            // added.
            string warningText = await _pluginController.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(warningText))
                _notificationService.ErrorNotification(warningText);
        }

        private async Task PrepareModelAsync(EConomicTaxMappingModel model)
        {
            // Fills every dropdown on the create/edit form, and keeps the model's current VAT zone
            // and product group selectable even when the lookup lists no longer contain them.
            string anyText = await _localizationService.GetResourceAsync("Admin.MelveVo.EConomicIntegration.Settings.Any");
            string automaticText = await _localizationService.GetResourceAsync("Admin.MelveVo.EConomicIntegration.Settings.ProductGroupNumber.Automatic");

            // Value "0" stands for "any" store. The same convention is used for country below and
            // by ToModel when naming rows.
            model.AvailableStores.Add(new SelectListItem(anyText, "0"));
            foreach (var store in await _storeService.GetAllStoresAsync())
                model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

            model.AvailableCountries.Add(new SelectListItem(anyText, "0"));
            foreach (var country in await _countryService.GetAllCountriesAsync(showHidden: true))
                model.AvailableCountries.Add(new SelectListItem(country.Name, country.Id.ToString()));

            // Builds the items from the customer type enum's localized select list, then copies
            // only Text and Value into new items, so nothing is preselected from the enum value
            // used to call it.
            model.AvailableCustomerTypes = (await DomainCustomerType.Any.ToSelectListAsync(markCurrentAsSelected: false, useLocalization: true))
                .Select(item => new SelectListItem(item.Text, item.Value))
                .ToList();

            EConomicAgreementLists lists = await PrepareLookupListsAsync();

            // Zones whose EnabledForCustomer is null still count as available; only an explicit
            // false hides them.
            model.AvailableVatZones = lists.VatZones
                .Where(zone => zone.EnabledForCustomer != false)
                .OrderBy(zone => zone.VatZoneNumber)
                .Select(zone => new SelectListItem($"{zone.VatZoneNumber} - {zone.Name}", zone.VatZoneNumber.ToString()))
                .ToList();

            // Keeps a saved zone that is no longer offered, e.g. stored zone 7 missing from the
            // list gets the entry "7 - (not available)". This is skipped when the list is empty,
            // which leaves the form with no VAT zone options at all.
            if (model.AvailableVatZones.Any() && model.VatZoneNumber > 0 && !model.AvailableVatZones.Any(item => item.Value == model.VatZoneNumber.ToString()))
                model.AvailableVatZones.Add(new SelectListItem($"{model.VatZoneNumber} - (not available)", model.VatZoneNumber.ToString()));

            model.AvailableProductGroups = lists.ProductGroups
                .OrderBy(group => group.ProductGroupNumber)
                .Select(group => new SelectListItem($"{group.ProductGroupNumber} - {group.Name}", group.ProductGroupNumber.ToString()))
                .ToList();

            // Unlike VAT zones, a missing product group is added even when the lookup returned no
            // groups.
            if (model.ProductGroupNumber > 0 && !model.AvailableProductGroups.Any(item => item.Value == model.ProductGroupNumber.ToString()))
                model.AvailableProductGroups.Add(new SelectListItem($"{model.ProductGroupNumber} - (not available)", model.ProductGroupNumber.ToString()));

            // Inserted last, at position 0, so the "automatic" choice (value 0) is always first,
            // ahead of any "(not available)" entry.
            model.AvailableProductGroups.Insert(0, new SelectListItem(automaticText, "0"));
        }

        private async Task<EConomicAgreementLists> PrepareLookupListsAsync()
        {
            // Settings for store scope 0 are tried first. If they do not count as connected, the
            // active store scope's settings are used and that store id is passed to GetListsAsync.
            EConomicIntegrationSettings settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(0);
            int storeId = 0;
            if (!_economicService.IsConnected(settings))
            {
                storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
                settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>(storeId);
            }

            EConomicAgreementLists lists = await _economicService.GetListsAsync(settings, storeId);
            // Repeated error texts are removed and the rest joined with newlines into one error
            // notification. The lists are still returned, so the page renders with whatever data
            // came back.
            if (lists.Errors.Any())
                _notificationService.ErrorNotification(string.Join(Environment.NewLine, lists.Errors.Distinct()));

            return lists;
        }

        private async Task<EConomicTaxMappingModel> ToModel(EConomicTaxMapping entity, string anyText, string automaticText, EConomicAgreementLists lists)
        {
            // These matches are used only to build the display labels. When a number has no match,
            // the label falls back to the bare number.
            EConomicVatZone vatZone = lists.VatZones.FirstOrDefault(item => item.VatZoneNumber == entity.VatZoneNumber);
            EConomicProductGroup productGroup = lists.ProductGroups.FirstOrDefault(item => item.ProductGroupNumber == entity.ProductGroupNumber);

            return new EConomicTaxMappingModel
            {
                Id = entity.Id,
                StoreId = entity.StoreId,
                StoreName = entity.StoreId == 0 ? anyText : (await _storeService.GetStoreByIdAsync(entity.StoreId))?.Name ?? anyText,
                CountryId = entity.CountryId,
                CountryName = entity.CountryId == 0 ? anyText : (await _countryService.GetCountryByIdAsync(entity.CountryId))?.Name ?? anyText,
                CustomerTypeId = entity.CustomerTypeId,
                CustomerTypeName = await _localizationService.GetLocalizedEnumAsync(entity.CustomerType),
                VatZoneNumber = entity.VatZoneNumber,
                VatZoneName = vatZone is not null
                    ? $"{vatZone.VatZoneNumber} - {vatZone.Name}"
                    : entity.VatZoneNumber.ToString(),
                ProductGroupNumber = entity.ProductGroupNumber,
                ProductGroupName = entity.ProductGroupNumber > 0
                    ? (productGroup is not null
                        ? $"{productGroup.ProductGroupNumber} - {productGroup.Name}"
                        : entity.ProductGroupNumber.ToString())
                    : automaticText,
                DisplayOrder = entity.DisplayOrder
            };
        }

        private static void MapModel(EConomicTaxMapping entity, EConomicTaxMappingModel model)
        {
            entity.StoreId = model.StoreId;
            entity.CountryId = model.CountryId;
            // A customer type id that is not a defined enum value is stored as 0, e.g. a posted 99
            // becomes 0.
            entity.CustomerTypeId = Enum.IsDefined(typeof(DomainCustomerType), model.CustomerTypeId) ? model.CustomerTypeId : 0;
            // Negative numbers are clamped to 0. VAT zones of 0 or below are already rejected
            // before this runs, so in practice the clamp only changes product groups, e.g. -5 is
            // stored as 0, the automatic value.
            entity.VatZoneNumber = Math.Max(0, model.VatZoneNumber);
            entity.ProductGroupNumber = Math.Max(0, model.ProductGroupNumber);
            entity.DisplayOrder = model.DisplayOrder;
        }
    }
}
