namespace Common.Service.Pager.Models;

/// <summary>
///     排序顺序
/// </summary>
public enum OrderSequence
{
    ASC,
    DESC
}
