// Stand-in for the nopCommerce host: MIME type names, written from the plug-in's calls.
namespace Nop.Core.Http;

/// <summary>
/// MIME type names
/// </summary>
public static partial class MimeTypes
{
    public const string ApplicationPdf = "application/pdf";
}
