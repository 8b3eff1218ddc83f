// Stand-in for the nopCommerce host: entity repositories, written from the plug-in's calls.
using System.Linq.Expressions;
using Nop.Core;

namespace Nop.Data;

/// <summary>
/// Reads and writes one entity type
/// </summary>
public partial interface IRepository<TEntity> where TEntity : BaseEntity
{
    /// <summary>
    /// Gets a queryable over the table
    /// </summary>
    IQueryable<TEntity> Table { get; }

    Task<TEntity> GetByIdAsync(int? id);

    Task<IList<TEntity>> GetByIdsAsync(IList<int> ids);

    Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null);

    Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
        int pageIndex = 0, int pageSize = int.MaxValue);

    Task InsertAsync(TEntity entity);

    Task UpdateAsync(TEntity entity);

    Task DeleteAsync(TEntity entity);

    Task DeleteAsync(IList<TEntity> entities);

    /// <summary>
    /// Deletes the matching rows and returns how many went
    /// </summary>
    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
}
