// Stands in for the nopCommerce host: the admin area's start page.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Areas.Admin.Controllers;

namespace NopHost.Areas.Admin.Controllers;

public class HomeController : BaseAdminController
{
    public IActionResult Index() => View();
}
