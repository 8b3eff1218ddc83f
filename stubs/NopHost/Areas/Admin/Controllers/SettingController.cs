// Stands in for the nopCommerce host: the admin's store-scope switch for settings (kept in the cookie "nop.storescope").
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Web.Areas.Admin.Controllers;

namespace NopHost.Areas.Admin.Controllers;

public class SettingController : BaseAdminController
{
    private readonly IStoreContext _storeContext;

    public SettingController(IStoreContext storeContext)
    {
        _storeContext = storeContext;
    }

    public async Task<IActionResult> ChangeStoreScopeConfiguration(int storeid, string returnUrl = "")
    {
        await _storeContext.SetActiveStoreScopeConfigurationAsync(storeid);

        if (string.IsNullOrEmpty(returnUrl) || !Url.IsLocalUrl(returnUrl))
            return RedirectToAction("Index", "Home");

        return Redirect(returnUrl);
    }
}
