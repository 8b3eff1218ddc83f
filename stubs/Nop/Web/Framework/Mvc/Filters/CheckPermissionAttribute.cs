// Stand-in for the nopCommerce host: the permission check of admin actions, written from the plug-in's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Security;

namespace Nop.Web.Framework.Mvc.Filters;

/// <summary>
/// Lets the action run only when the current customer has one of the permissions (403 otherwise)
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed partial class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
{
    public CheckPermissionAttribute(params string[] permissionSystemNames)
    {
        PermissionSystemNames = permissionSystemNames;
    }

    public string[] PermissionSystemNames { get; }

    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var permissionService = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();

        foreach (var permissionSystemName in PermissionSystemNames)
            if (await permissionService.AuthorizeAsync(permissionSystemName))
                return;

        context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
    }
}
