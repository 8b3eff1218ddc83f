// Stand-in for the nopCommerce host: common string helpers, written from the plug-in's calls.
namespace Nop.Core;

/// <summary>
/// Common helpers
/// </summary>
public static partial class CommonHelper
{
    /// <summary>
    /// Cuts a string to at most maxLength characters
    /// </summary>
    public static string EnsureMaximumLength(string str, int maxLength)
    {
        if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
            return str;

        return str[..maxLength];
    }
}
