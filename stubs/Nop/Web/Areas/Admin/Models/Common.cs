// Stand-in for the nopCommerce host: system warnings of the admin area, written from the plug-in's calls.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Common;

public enum SystemWarningLevel
{
    Pass,
    Recommendation,
    CopyrightRemovalKey,
    Warning,
    Fail
}

public partial record SystemWarningModel : BaseNopModel
{
    public SystemWarningLevel Level { get; set; }

    public string Text { get; set; }

    /// <summary>
    /// Gets or sets whether Text is HTML to show as is
    /// </summary>
    public bool DontEncode { get; set; }
}

/// <summary>
/// Published when the system warnings page is built; consumers add their warnings
/// </summary>
public partial class SystemWarningCreatedEvent
{
    public SystemWarningCreatedEvent()
    {
        SystemWarnings = new List<SystemWarningModel>();
    }

    public IList<SystemWarningModel> SystemWarnings { get; }
}
