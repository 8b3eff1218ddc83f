// Stand-in for the nopCommerce host: action attributes that read the posted form's button names, written from the plug-in's calls.
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Controllers;

/// <summary>
/// Sets a bool action argument to whether the posted form holds the key (the name of the button pressed)
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed partial class ParameterBasedOnFormNameAttribute : ActionFilterAttribute
{
    public ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName)
    {
        FormKeyName = formKeyName;
        ActionParameterName = actionParameterName;
    }

    public string FormKeyName { get; }

    public string ActionParameterName { get; }

    public override void OnActionExecuting(ActionExecutingContext context)
    {
        var request = context.HttpContext.Request;
        context.ActionArguments[ActionParameterName] = request.HasFormContentType
            && request.Form.Keys.Any(key => key.Equals(FormKeyName, StringComparison.InvariantCultureIgnoreCase));
    }
}

/// <summary>
/// Selects the action only for a posted form that holds one of the keys (the names of the buttons)
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed partial class FormValueRequiredAttribute : ActionMethodSelectorAttribute
{
    public FormValueRequiredAttribute(params string[] submitButtonNames)
    {
        SubmitButtonNames = submitButtonNames;
    }

    public string[] SubmitButtonNames { get; }

    public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
    {
        var request = routeContext.HttpContext.Request;
        if (!request.HasFormContentType)
            return false;

        return SubmitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
    }
}
