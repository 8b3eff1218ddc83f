// Stand-in for the nopCommerce host: recorded permissions.
namespace Nop.Core.Domain.Security;

/// <summary>
/// A permission recorded by the host or a plug-in
/// </summary>
public partial class PermissionRecord : BaseEntity
{
    public string SystemName { get; set; }
    public string Name { get; set; }
    public string Category { get; set; }
}
