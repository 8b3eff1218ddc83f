// Stand-in for the nopCommerce host: the base of view components, written from the plug-in's calls.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Components;

/// <summary>
/// Base of the host's and plug-ins' view components
/// </summary>
public abstract partial class NopViewComponent : ViewComponent
{
}
