// Stand-in for the nopCommerce host: stores, written from the plug-in's calls.
namespace Nop.Core.Domain.Stores;

public partial class Store : BaseEntity
{
    public string Name { get; set; }
    public string Url { get; set; }
    public string CompanyName { get; set; }
    public int DisplayOrder { get; set; }
}
