/*
 * Resource keys that code names through constants instead of literal strings. Each value is the
 * name of a locale resource that the plug-in installs with its other resources.
 */
namespace MelveVo.Plugin.Misc.EConomicIntegration.Core;

public static class LocalizationKeys
{
    public static class Admin
    {
        /// <summary>
        /// Shown after a successful connection test: {0} company name, {1} agreement number, {2} base currency.
        /// </summary>
        public const string TestConnectionSucceeded = "Admin.MelveVo.Plugin.Misc.EConomicIntegration.TestConnection.Succeeded";

        /// <summary>
        /// Shown after a failed connection test: {0} the error.
        /// </summary>
        public const string TestConnectionFailed = "Admin.MelveVo.Plugin.Misc.EConomicIntegration.TestConnection.Failed";
    }
}
