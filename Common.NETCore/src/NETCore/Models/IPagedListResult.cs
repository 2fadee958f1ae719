namespace Common.NETCore.Models;

/// <summary>
/// One page of a list.
/// </summary>
public interface IPagedListResult<T>
{
    int PageNumber { get; }
    int PageSize { get; }
    int TotalCount { get; }
    IReadOnlyList<T> Items { get; }
}

/// <summary>
/// One page of a list.
/// </summary>
public class PagedListResult<T>(int pageNumber, int pageSize, int totalCount, IReadOnlyList<T> items) : IPagedListResult<T>
{
    public int PageNumber { get; } = pageNumber;
    public int PageSize { get; } = pageSize;
    public int TotalCount { get; } = totalCount;
    public IReadOnlyList<T> Items { get; } = items;
}
