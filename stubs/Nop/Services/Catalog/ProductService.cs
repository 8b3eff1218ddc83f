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

    public virtual Task<string> FormatSkuAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Sku);

    public virtual Task<string> FormatMpnAsync(Product product, string attributesXml = null) => Task.FromResult(product?.ManufacturerPartNumber);

    public virtual Task<string> FormatGtinAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Gtin);

    public virtual Task InsertProductAsync(Product product) => _productRepository.InsertAsync(product);

    public virtual Task UpdateProductAsync(Product product) => _productRepository.UpdateAsync(product);

    public virtual Task<IList<Product>> GetAllProductsAsync(bool showHidden = false) =>
        _productRepository.GetAllAsync(query => query
            .Where(product => !product.Deleted && (showHidden || product.Published))
            .OrderBy(product => product.Name).ThenBy(product => product.Id));
}
