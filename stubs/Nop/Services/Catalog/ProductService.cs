// Stand-in for the nopCommerce host: products over the Product table (no attribute combinations: the product's own numbers).
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial class ProductService : IProductService
{
    private readonly IRepository<Product> _productRepository;

    public ProductService(IRepository<Product> productRepository)
    {
        _productRepository = productRepository;
    }

    public virtual Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

    /// <summary>
    /// attributesXml is ignored here; nopCommerce uses a matching attribute combination's own SKU.
    /// </summary>
    public virtual Task<string> FormatSkuAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Sku);

    public virtual Task<string> FormatMpnAsync(Product product, string attributesXml = null) => Task.FromResult(product?.ManufacturerPartNumber);

    public virtual Task<string> FormatGtinAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Gtin);
}
