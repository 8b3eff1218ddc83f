/*
 * Holds one tax mapping row for the admin pages. Each choice is kept twice: as an id or e-conomic
 * number, and as its display name. Five select lists give the options for the dropdowns. The
 * constructor only creates those lists empty, so filling them falls to whoever builds the model.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Models
{
    /// <summary>
    /// Represents an e-conomic tax mapping model.
    /// Maps a nopCommerce Customer (by store + country + customer type) to an e-conomic VAT zone.
    /// </summary>
    public record EConomicTaxMappingModel : BaseNopEntityModel
    {
        #region Ctor

        /// <summary>
        /// All five option lists start as empty lists rather than null, so a view can loop over
        /// them even when the caller never filled them.
        /// </summary>
        public EConomicTaxMappingModel()
        {
            AvailableStores         = new List<SelectListItem>();
            AvailableCountries      = new List<SelectListItem>();
            AvailableCustomerTypes  = new List<SelectListItem>();
            AvailableVatZones       = new List<SelectListItem>();
            AvailableProductGroups  = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Each field label is looked up by this locale resource key, so the key must exist in the
        /// plugin's string resources to show readable text.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.TaxMapping.Fields.Store")]
        public int StoreId { get; set; }
        /// <summary>
        /// Name properties are separate display strings that nothing here derives from or checks
        /// against the matching id or number.
        /// </summary>
        public string StoreName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.TaxMapping.Fields.Country")]
        public int CountryId { get; set; }
        public string CountryName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.TaxMapping.Fields.CustomerType")]
        public int CustomerTypeId { get; set; }
        public string CustomerTypeName { get; set; }

        /// <summary>
        /// Unlike the store, country and customer type ids, this and ProductGroupNumber hold
        /// e-conomic numbers, not nopCommerce ids.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.TaxMapping.Fields.VatZoneNumber")]
        public int VatZoneNumber { get; set; }
        public string VatZoneName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.TaxMapping.Fields.ProductGroupNumber")]
        public int ProductGroupNumber { get; set; }
        public string ProductGroupName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.TaxMapping.Fields.DisplayOrder")]
        public int DisplayOrder { get; set; }

        #endregion

        #region Available values

        /// <summary>nopCommerce stores</summary>
        public IList<SelectListItem> AvailableStores { get; set; }

        /// <summary>nopCommerce countries</summary>
        public IList<SelectListItem> AvailableCountries { get; set; }

        /// <summary>nopCommerce customer types</summary>
        public IList<SelectListItem> AvailableCustomerTypes { get; set; }

        /// <summary>e-conomic VAT zones</summary>
        public IList<SelectListItem> AvailableVatZones { get; set; }

        /// <summary>e-conomic product groups</summary>
        public IList<SelectListItem> AvailableProductGroups { get; set; }

        #endregion
    }
}
