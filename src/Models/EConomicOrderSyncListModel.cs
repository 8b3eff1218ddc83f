using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Models
{
    /// <summary>
    /// Represents an e-conomic order sync list model
    /// </summary>
    public record EConomicOrderSyncListModel : BasePagedListModel<EConomicOrderSyncModel>
    {
    }
}
