// Stand-in for the nopCommerce host: products, written from the plug-in's calls.
namespace Nop.Core.Domain.Catalog;

public partial class Product : BaseEntity
{
    public string Name { get; set; }
    public string ShortDescription { get; set; }
    public string Sku { get; set; }
    public string ManufacturerPartNumber { get; set; }
    public string Gtin { get; set; }
    public decimal Price { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
}
