using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Models
{
    /// <summary>
    /// Represents an e-conomic tax mapping search model.
    /// </summary>
    public record EConomicTaxMappingSearchModel : BaseSearchModel
    {
    }
}
