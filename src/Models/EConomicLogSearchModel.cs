/*
 * Holds the filters an admin sets to search the accounting-sync log: optional start and end dates,
 * store, type and level identifiers, an optional order id and free text. It also carries the
 * option lists for the store, type and level dropdowns. Paging values come from the base search
 * model. The constructor makes every option list non-null, so a view can loop over them before any
 * options are added.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Models;

/// <summary>
/// Represents an log search model.
/// </summary>
public record EConomicLogSearchModel : BaseSearchModel
{
    #region Ctor

    public EConomicLogSearchModel()
    {
        // Each [] literal creates a new mutable list for this instance, so options added for one
        // search model never appear in another and Add calls work at once.
        AvailableStores = [];
        AvailableLogTypes = [];
        AvailableLogLevels = [];
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the created from filter
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.Search.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? CreatedFrom { get; set; }

    /// <summary>
    /// Gets or sets the created to filter
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.Search.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? CreatedTo { get; set; }

    /// <summary>
    /// Gets or sets store identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.Search.Store")]
    public int StoreId { get; set; }
    
    /// <summary>
    /// Gets or sets available stores
    /// </summary>
    public IList<SelectListItem> AvailableStores { get; set; }
    
    /// <summary>
    /// Gets or sets the log type
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.Search.LogType")]
    public int LogTypeId { get; set; }
    
    /// <summary>
    /// Gets or sets available log types
    /// </summary>
    public IList<SelectListItem> AvailableLogTypes { get; set; }
    
    /// <summary>
    /// Gets or sets the log level
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.Search.LogLevel")]
    public int LogLevelId { get; set; }
    
    /// <summary>
    /// Gets or sets available log levels
    /// </summary>
    public IList<SelectListItem> AvailableLogLevels { get; set; }
    
    /// <summary>
    /// Gets or sets the order identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    /// <summary>
    /// Free-text filter; with ASP.NET Core's default binding, an empty form field binds as null
    /// rather than an empty string.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.Search.SearchText")]
    public string SearchText { get; set; }

    #endregion
}
