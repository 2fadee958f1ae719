/*
 * Holds one page of results and its paging numbers. Each setter ignores out-of-range values (null
 * data, page number or size below 1, negative total) and keeps the prior value, starting from an
 * empty list, page 1, size 10 and total 0. PageCount is ceiling division done in long and capped
 * at int.MaxValue: a total of 25 with size 10 gives (25 + 9) / 10 = 3.
 */
using System.Collections.Generic;

namespace Common.Service.Pager;

public class Page<T> : IPage<T>
{
    private int _totalCount;

    /// <summary>
    ///     返回一个空页面
    /// </summary>
    public static IPage<T> Empty => new Page<T>();

    /// <summary>
    ///     当前页码数据
    /// </summary>
    public IReadOnlyList<T> Data
    {
        get => _data;

        set
        {
            if (value is not null)
            {
                _data = value;
            }
        }
    }

    private IReadOnlyList<T> _data = [];


    /// <summary>
    ///     当前页码
    /// </summary>
    public int PageNumber
    {
        get => _pageNumber;

        set
        {
            // 确保 PageNumber 始终大于0
            if (value > 0)
            {
                _pageNumber = value;
            }
        }
    }

    private int _pageNumber = 1;


    /// <summary>
    ///     每页大小
    /// </summary>
    public int PageSize
    {
        get => _pageSize;

        set
        {
            // 确保 Size 始终大于0
            if (value > 0)
            {
                _pageSize = value;
            }
        }
    }

    private int _pageSize = 10;


    /// <summary>
    ///     总数
    /// </summary>
    public int TotalCount
    {
        get => _totalCount;

        set
        {
            // 确保 Count 始终不小于零
            if (value >= 0)
            {
                _totalCount = value;
            }
        }
    }


    /// <summary>
    ///     总页数
    /// </summary>
    public int PageCount => checked((int)long.Min(int.MaxValue, ((long)_totalCount + _pageSize - 1) / _pageSize));


    public T this[int index] => Data[index];


    /// <summary>
    /// This is the number of items on this page, not TotalCount.
    /// </summary>
    public int Count => Data.Count;
}
