using System.Collections.Generic;

namespace Common.Service.Pager.Models;

/// <summary>
/// Where and Order start as empty lists, so omitting them means no filter and no sort.
/// </summary>
public class Page
{
    /// <summary>
    ///     搜索字符串
    /// </summary>
    public string? Search { get; set; }

    /// <summary>
    ///     当前页码
    /// </summary>
    public int Number { get; set; }

    /// <summary>
    ///     一页的行数
    /// </summary>
    public int Size { get; set; }

    /// <summary>
    ///     总行数
    /// </summary>
    public int Count { get; set; }


    /// <summary>
    ///     筛选规则
    /// </summary>
    public List<Where> Where { get; set; } = [];

    /// <summary>
    ///     排序规则
    /// </summary>
    public List<Order> Order { get; set; } = [];
}
