// Stands in for nopCommerce's Nop.Core paged list types (IPagedList<T>, PagedList<T>).
namespace Nop.Core;

/// <summary>
/// A page of items with the paging information of the whole list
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

[Serializable]
public partial class PagedList<T> : List<T>, IPagedList<T>
{
    /// <summary>
    /// Takes one page out of the source; when totalCount is given the source is taken as the page already
    /// </summary>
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
