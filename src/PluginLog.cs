/*
 * Constants that name the plugin: a versioned system name, an unversioned one, two forms ending in
 * "%", the folder name and the release number.
 */
namespace MelveVo.Plugin.Misc.EConomicIntegration;

public static class PluginLog
{
    public const int ReleaseVersion = 100;

    public static string SystemName => "MelveVo.EConomicIntegration100";
    public static string SystemName2 => "MelveVo.EConomicIntegration";
    public static string SystemName2All => "MelveVo.EConomicIntegration%";
    public static string SystemName3 => "MelveVo.EConomicIntegration100%";
    public static string Folder => "EConomicIntegration";

    public static DateTime NopCommerceReleaseDate => new DateTime(2025, 10, 20);
}
