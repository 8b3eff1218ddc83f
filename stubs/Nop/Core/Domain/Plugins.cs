// Stand-in for the nopCommerce host: the record of an installed plug-in.
namespace Nop.Core.Domain.Plugins;

/// <summary>
/// A plug-in the host has installed
/// </summary>
public partial class InstalledPlugin : BaseEntity
{
    public string SystemName { get; set; }
    public string Version { get; set; }
    public DateTime InstalledOnUtc { get; set; }
}
