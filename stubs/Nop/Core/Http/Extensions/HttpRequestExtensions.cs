// Stand-in for the nopCommerce host: HTTP request helpers (the namespace the plug-in imports), written from the plug-in's calls.
using Microsoft.AspNetCore.Http;

namespace Nop.Core.Http.Extensions;

/// <summary>
/// HTTP request helpers
/// </summary>
public static class HttpRequestExtensions
{
    /// <summary>
    /// Gets whether the request is a POST
    /// </summary>
    public static bool IsPostRequest(this HttpRequest request) => HttpMethods.IsPost(request.Method);
}
