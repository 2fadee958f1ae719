/*
 * Comparison operators that a filter condition can apply, from equality to text matching, sets and
 * ranges.
 */
namespace Common.Service.Pager.Models;

/// <summary>
///     筛选运算符
/// </summary>
public enum WhereOperator
{
    Equal,
    NotEqual,
    Greater,
    GreaterEqual,
    Less,
    LessEqual,
    Contains,
    StartsWith,
    EndsWith,
    In,
    NotIn,
    Between
}
