// Stand-in for the nopCommerce host: stored settings, written from the plug-in's calls.
namespace Nop.Core.Domain.Configuration;

public partial class Setting : BaseEntity
{
    public string Name { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
}
