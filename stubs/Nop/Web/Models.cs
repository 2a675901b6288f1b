// Stands in for nopCommerce's Nop.Web.Framework.Models (base models, search and paged list models) and the grid
// helpers of Nop.Web.Framework.Models.Extensions.
using Nop.Core;

namespace Nop.Web.Framework.Models
{
    /// <summary>
    /// Base model
    /// </summary>
    public partial record BaseNopModel
    {
        public BaseNopModel()
        {
            CustomProperties = new Dictionary<string, string>();
        }

        public Dictionary<string, string> CustomProperties { get; set; }
    }

    /// <summary>
    /// Base model of an entity
    /// </summary>
    public partial record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    /// <summary>
    /// Grid request: the DataTables paging values (Draw, Start, Length) and the page they make
    /// </summary>
    public abstract partial record BaseSearchModel : BaseNopModel
    {
        protected BaseSearchModel()
        {
            Length = 10;
        }

        /// <summary>
        /// Page number (1-based)
        /// </summary>
        public int Page => Length > 0 ? Start / Length + 1 : 1;

        public int PageSize => Length;

        /// <summary>
        /// Page sizes the grid offers, e.g. "7, 15, 20, 50, 100"
        /// </summary>
        public string AvailablePageSizes { get; set; }

        public string Draw { get; set; }

        public int Start { get; set; }

        public int Length { get; set; }

        /// <summary>
        /// Sets the admin grid page size
        /// </summary>
        public void SetGridPageSize()
        {
            SetGridPageSize(15, "7, 15, 20, 50, 100");
        }

        public void SetGridPageSize(int pageSize, string availablePageSizes = null)
        {
            Start = 0;
            Length = pageSize;
            AvailablePageSizes = availablePageSizes;
        }
    }

    /// <summary>
    /// Grid answer (DataTables)
    /// </summary>
    public abstract partial record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }

        public string Draw { get; set; }

        public int RecordsFiltered { get; set; }

        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    using Nop.Web.Framework.Models;

    public static partial class PagedListExtensions
    {
        /// <summary>
        /// Takes the page of the list that the grid asks for
        /// </summary>
        public static IPagedList<T> ToPagedList<T>(this IList<T> list, BaseSearchModel searchModel)
        {
            return new PagedList<T>(list, searchModel.Page - 1, searchModel.PageSize);
        }

        /// <summary>
        /// Projects each item with an async selector (in order)
        /// </summary>
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source,
            Func<TSource, ValueTask<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }

        /// <summary>
        /// Fills the grid answer with the page's models and paging values
        /// </summary>
        public static TListModel PrepareToGrid<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
            where TModel : BaseNopModel
        {
            ArgumentNullException.ThrowIfNull(listModel);

            listModel.Data = dataFillFunction()?.ToList() ?? new List<TModel>();
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;

            return listModel;
        }

        public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel,
            BaseSearchModel searchModel, IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel>
            where TModel : BaseNopModel
        {
            ArgumentNullException.ThrowIfNull(listModel);

            var data = new List<TModel>();
            var items = dataFillFunction();
            if (items != null)
            {
                await foreach (var item in items)
                    data.Add(item);
            }

            listModel.Data = data;
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = objectList?.TotalCount ?? 0;
            listModel.RecordsFiltered = objectList?.TotalCount ?? 0;

            return listModel;
        }
    }
}
