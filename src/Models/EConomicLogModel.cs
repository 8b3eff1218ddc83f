using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Models;

/// <summary>
/// Represents an log model.
/// </summary>
public record EConomicLogModel : BaseNopEntityModel
{
    /// <summary>
    /// Gets or sets the store name.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.Store")]
    public string StoreName { get; set; }
    
    /// <summary>
    /// Gets or sets the log type.
    /// </summary>
    public int LogTypeId { get; set; }

    /// <summary>
    /// Gets or sets the log type.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.LogType")]
    public string LogType { get; set; }

    /// <summary>
    /// Gets or sets the log level.
    /// </summary>
    public int LogLevelId { get; set; }

    /// <summary>
    /// Gets or sets the log level.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.LogLevel")]
    public string LogLevel { get; set; }
        
    /// <summary>
    /// Gets or sets the order identifier.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.OrderId")]
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the custom order number
    /// </summary>
    public string CustomOrderNumber { get; set; }

    /// <summary>
    /// Gets or sets the product sku
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.Sku")]
    public string Sku { get; set; }

    /// <summary>
    /// Gets or sets the message
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.Message")]
    public string Message { get; set; }

    /// <summary>
    /// Gets or sets the details
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.Details")]
    public string Details { get; set; }

    /// <summary>
    /// Gets or sets the created date and time
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Log.CreatedOn")]
    public DateTime CreatedOn { get; set; }
}
