using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Common.Service.Pager.Models;

/// <summary>
/// This is a Page with its Where and Order already turned into expressions over T. OrderFields and
/// OrderSequences pair up by position, and ParserOrders ignores both when their counts differ.
/// </summary>
public class PageExpression<T>
{
    /// <summary>
    ///     搜索字符串
    /// </summary>
    public string? Search { get; set; }

    /// <summary>
    ///     筛选规则
    /// </summary>
    public Expression<Func<T, bool>>? Where { get; set; }

    /// <summary>
    ///     排序字段规则
    /// </summary>
    public IEnumerable<Expression<Func<T, object>>>? OrderFields { get; set; }

    /// <summary>
    ///     排序顺序规则
    /// </summary>
    public IEnumerable<OrderSequence>? OrderSequences { get; set; }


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
}
