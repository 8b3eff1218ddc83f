// Stand-in for the nopCommerce host: the base records of view models, written from the plug-in's calls.
namespace Nop.Web.Framework.Models;

/// <summary>
/// Base of view models
/// </summary>
public partial record BaseNopModel
{
}

/// <summary>
/// Base of view models of an entity
/// </summary>
public partial record BaseNopEntityModel : BaseNopModel
{
    public virtual int Id { get; set; }
}

/// <summary>
/// Base of the search models of a grid; Page is 1-based
/// </summary>
public partial record BaseSearchModel : BaseNopModel
{
    /// <summary>
    /// Gets or sets the grid's request counter, echoed in the list model
    /// </summary>
    public string Draw { get; set; }

    public int Page { get; set; } = 1;

    public int PageSize { get; set; }

    /// <summary>
    /// Gets or sets the page sizes the grid offers, comma separated
    /// </summary>
    public string AvailablePageSizes { get; set; }

    /// <summary>
    /// Sets the grid's page size and the sizes it offers
    /// </summary>
    public void SetGridPageSize(int pageSize = 15, string availablePageSizes = "7, 15, 20, 50, 100")
    {
        Page = 1;
        PageSize = pageSize;
        AvailablePageSizes = availablePageSizes;
    }
}

/// <summary>
/// Base of the list models a grid reads: one page of rows and the totals
/// </summary>
public partial record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
{
    public IEnumerable<T> Data { get; set; }

    public string Draw { get; set; }

    public int RecordsFiltered { get; set; }

    public int RecordsTotal { get; set; }
}
