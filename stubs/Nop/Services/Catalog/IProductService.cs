// Stand-in for the nopCommerce host: the product service, written from the plug-in's calls.
using Nop.Core.Domain.Catalog;

namespace Nop.Services.Catalog;

public partial interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);

    /// <summary>
    /// Gets the SKU of the product (of its attribute combination when attributesXml names one)
    /// </summary>
    Task<string> FormatSkuAsync(Product product, string attributesXml = null);

    Task<string> FormatMpnAsync(Product product, string attributesXml = null);

    Task<string> FormatGtinAsync(Product product, string attributesXml = null);
}
