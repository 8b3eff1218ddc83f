/*
 * Holds the admin filters for the order synchronization grid, on top of the base paging fields:
 * store, status and payment status ids chosen from option lists, an optional order id, invoice
 * text and an optional date range for missing lists. The constructor gives each option list an
 * empty instance, so views can read or add to them without null checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Models
{
    /// <summary>
    /// Represents a search model for e-conomic order synchronization.
    /// </summary>
    public record EConomicOrderSyncSearchModel : BaseSearchModel
    {
        public EConomicOrderSyncSearchModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableStatuses = new List<SelectListItem>();
            AvailablePaymentStatuses = new List<SelectListItem>();
        }

        #region Properties

        /// <summary>
        /// This is not nullable, so a form that posts no store binds it as 0.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.Search.Store")]
        public int StoreId { get; set; }

        public IList<SelectListItem> AvailableStores { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.Search.Status")]
        public int StatusId { get; set; }

        public IList<SelectListItem> AvailableStatuses { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.Search.PaymentStatus")]
        public int PaymentStatusId { get; set; }

        public IList<SelectListItem> AvailablePaymentStatuses { get; set; }

        /// <summary>
        /// Nullable and shown with the nullable integer editor, so the field can be left blank and
        /// then stays null.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }
        
        /// <summary>
        /// The default! only silences the nullable warning; the text still starts as null at
        /// runtime.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.Search.InvoiceText")]
        public string InvoiceText { get; set; } = default!;

        //range bounds for the missing lists
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.Missing.From")]
        [UIHint("DateNullable")]
        public DateTime? MissingFrom { get; set; }

        /// <summary>
        /// Each bound is nullable on its own, so one may be set without the other.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Sync.Missing.To")]
        [UIHint("DateNullable")]
        public DateTime? MissingTo { get; set; }

        #endregion
    }
}
