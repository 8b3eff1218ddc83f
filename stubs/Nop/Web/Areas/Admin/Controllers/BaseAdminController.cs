// Stand-in for the nopCommerce host: the base of admin controllers, written from the plug-in's calls.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;

namespace Nop.Web.Areas.Admin.Controllers;

/// <summary>
/// Base of the admin area's controllers
/// </summary>
[Area(AreaNames.ADMIN)]
public abstract partial class BaseAdminController : Controller
{
}
