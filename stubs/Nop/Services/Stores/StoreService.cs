// Stand-in for the nopCommerce host: stores over the Store table.
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public partial class StoreService : IStoreService
{
    private readonly IRepository<Store> _storeRepository;

    public StoreService(IRepository<Store> storeRepository)
    {
        _storeRepository = storeRepository;
    }

    public virtual Task<IList<Store>> GetAllStoresAsync() =>
        _storeRepository.GetAllAsync(query => query.OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id));

    public virtual Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);
}
