// Stand-in for the nopCommerce host: permissions, written from the plug-in's calls.
namespace Nop.Services.Security;

/// <summary>
/// Checks and records permissions (by system name) of the current customer
/// </summary>
public partial interface IPermissionService
{
    Task<bool> AuthorizeAsync(string permissionSystemName);

    /// <summary>
    /// Records a permission and grants it to administrators
    /// </summary>
    Task InsertPermissionsAsync(string systemName, string name, string category);

    Task DeletePermissionAsync(string systemName);
}

/// <summary>
/// System names of the host's own permissions
/// </summary>
public static partial class StandardPermission
{
    public static partial class Configuration
    {
        public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
    }
}
