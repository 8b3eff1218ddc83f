using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Models;

/// <summary>
/// Represents an log filter list model.
/// </summary>
public record EConomicLogListModel : BasePagedListModel<EConomicLogModel>;
