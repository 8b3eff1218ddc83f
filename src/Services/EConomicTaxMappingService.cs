using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>Stores tax mappings and picks the one that applies to an order.</summary>
public class EConomicTaxMappingService : IEConomicTaxMappingService
{
    #region Fields

    private readonly IRepository<EConomicTaxMapping> _taxMappingRepository;

    #endregion

    #region Ctor

    public EConomicTaxMappingService(IRepository<EConomicTaxMapping> taxMappingRepository)
    {
        _taxMappingRepository = taxMappingRepository;
    }

    #endregion

    #region Methods

    /// <summary>Gets a page of mappings by display order, then id.</summary>
    public virtual async Task<IPagedList<EConomicTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue)
    {
        return await _taxMappingRepository.GetAllPagedAsync(query => query
            .OrderBy(mapping => mapping.DisplayOrder)
            .ThenBy(mapping => mapping.Id), pageIndex, pageSize);
    }

    public virtual async Task<EConomicTaxMapping> GetByIdAsync(int id)
    {
        return await _taxMappingRepository.GetByIdAsync(id);
    }

    public virtual async Task InsertAsync(EConomicTaxMapping mapping)
    {
        await _taxMappingRepository.InsertAsync(mapping);
    }

    public virtual async Task UpdateAsync(EConomicTaxMapping mapping)
    {
        await _taxMappingRepository.UpdateAsync(mapping);
    }

    public virtual async Task DeleteAsync(EConomicTaxMapping mapping)
    {
        await _taxMappingRepository.DeleteAsync(mapping);
    }

    /// <summary>
    /// Gets the first mapping, by display order, whose store, country and customer type each match or are "any" (0);
    /// null when none applies.
    /// </summary>
    public virtual async Task<EConomicTaxMapping> ResolveAsync(int storeId, int countryId, bool isBusiness)
    {
        // the enum property is no column: compare the stored id
        var anyTypeId = (int)CustomerType.Any;
        var customerTypeId = (int)(isBusiness ? CustomerType.Business : CustomerType.Consumer);

        var mappings = await _taxMappingRepository.GetAllAsync(query => query
            .Where(mapping => mapping.StoreId == 0 || mapping.StoreId == storeId)
            .Where(mapping => mapping.CountryId == 0 || mapping.CountryId == countryId)
            .Where(mapping => mapping.CustomerTypeId == anyTypeId || mapping.CustomerTypeId == customerTypeId)
            .OrderBy(mapping => mapping.DisplayOrder)
            .ThenBy(mapping => mapping.Id)
            .Take(1));

        return mappings.FirstOrDefault();
    }

    #endregion
}
