// Stand-in for the nopCommerce host: the base of every stored entity, written from the plug-in's calls.
namespace Nop.Core;

/// <summary>
/// Base class for entities kept in the host's database
/// </summary>
public abstract partial class BaseEntity
{
    /// <summary>
    /// Gets or sets the entity identifier
    /// </summary>
    public int Id { get; set; }
}
