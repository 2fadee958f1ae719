namespace Common.Service.Pager.Models;

/// <summary>
///     筛选逻辑
/// </summary>
public enum WhereLogic
{
    And,
    Or
}
