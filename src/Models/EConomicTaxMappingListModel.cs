using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Models
{
    /// <summary>
    /// Represents an e-conomic tax mapping list model.
    /// </summary>
    public record EConomicTaxMappingListModel : BasePagedListModel<EConomicTaxMappingModel>
    {
    }
}
