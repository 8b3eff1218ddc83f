// Stand-in for the nopCommerce host: filling a grid's list model from a page of entities, written from the plug-in's calls.
using Nop.Core;

namespace Nop.Web.Framework.Models.Extensions;

public static partial class PagedListModelExtensions
{
    /// <summary>
    /// Fills the list model with the rows the data function makes and the page's totals
    /// </summary>
    public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
        BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
        where TListModel : BasePagedListModel<TModel>
        where TModel : BaseNopModel
    {
        var data = new List<TModel>();
        if (dataFillFunction != null)
            await foreach (var item in dataFillFunction())
                data.Add(item);

        listModel.Data = data;
        listModel.Draw = searchModel?.Draw;
        listModel.RecordsTotal = objectList?.TotalCount ?? 0;
        listModel.RecordsFiltered = objectList?.TotalCount ?? 0;

        return listModel;
    }
}
