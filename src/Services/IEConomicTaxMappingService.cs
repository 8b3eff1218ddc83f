/*
 * Stores tax mappings and picks one for an order. ResolveAsync takes the store, the country id and
 * whether the buyer is a business, and returns null when no mapping applies, so callers must
 * handle that case.
 */
using System.Threading.Tasks;
using Nop.Core;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    public interface IEConomicTaxMappingService
    {
        Task<IPagedList<EConomicTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue);
        Task<EConomicTaxMapping> GetByIdAsync(int id);
        Task InsertAsync(EConomicTaxMapping mapping);
        Task UpdateAsync(EConomicTaxMapping mapping);
        Task DeleteAsync(EConomicTaxMapping mapping);

        /// <summary>
        /// Mapping for an order, or null when none applies.
        /// </summary>
        Task<EConomicTaxMapping> ResolveAsync(int storeId, int countryId, bool isBusiness);
    }
}
