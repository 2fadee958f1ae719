/*
 * A page of rows with its page number, page size and total match count, plus a read-only count and
 * indexer.
 */
namespace Common.Service.Pager;

/// <summary>
///     分页结果
/// </summary>
public interface IPage<T>
{
    IReadOnlyList<T> Data { get; set; }
    int PageNumber { get; set; }
    int PageSize { get; set; }
    int TotalCount { get; set; }
    int PageCount { get; }
    T this[int index] { get; }
    int Count { get; }
}
