// Stand-in for the nopCommerce host: paged lists (IPagedList, PagedList, ToPagedListAsync), written from the plug-in's calls.
using LinqToDB;
using LinqToDB.Async;

namespace Nop.Core;

/// <summary>
/// A page of items out of a larger list
/// </summary>
public partial interface IPagedList<T> : IList<T>
{
    int PageIndex { get; }
    int PageSize { get; }
    int TotalCount { get; }
    int TotalPages { get; }
    bool HasPreviousPage { get; }
    bool HasNextPage { get; }
}

/// <summary>
/// A page of items out of a larger list
/// </summary>
public partial class PagedList<T> : List<T>, IPagedList<T>
{
    /// <param name="source">Either the whole list (totalCount null) or the page itself (totalCount given)</param>
    public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
    {
        pageSize = Math.Max(pageSize, 1);
        pageIndex = Math.Max(pageIndex, 0);

        TotalCount = totalCount ?? source.Count;
        TotalPages = TotalCount / pageSize;
        if (TotalCount % pageSize > 0)
            TotalPages++;

        PageSize = pageSize;
        PageIndex = pageIndex;
        AddRange(totalCount != null ? source : source.Skip(pageIndex * pageSize).Take(pageSize));
    }

    public int PageIndex { get; }
    public int PageSize { get; }
    public int TotalCount { get; }
    public int TotalPages { get; }
    public bool HasPreviousPage => PageIndex > 0;
    public bool HasNextPage => PageIndex + 1 < TotalPages;
}

/// <summary>
/// Paging of queries
/// </summary>
public static class PagedListExtensions
{
    /// <summary>
    /// Counts the query, then reads one page of it
    /// </summary>
    public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
    {
        if (source == null)
            return new PagedList<T>(new List<T>(), pageIndex, pageSize);

        pageSize = Math.Max(pageSize, 1);
        pageIndex = Math.Max(pageIndex, 0);

        var count = await source.CountAsync();
        var skip = (long)pageIndex * pageSize;
        var items = skip >= count
            ? new List<T>()
            : await source.Skip((int)skip).Take(pageSize).ToListAsync();

        return new PagedList<T>(items, pageIndex, pageSize, count);
    }
}
