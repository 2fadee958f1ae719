namespace Common.Service.Entities;

/// <summary>
/// 基础实体
/// </summary>
public class BaseEntity
{
    /// <summary>
    /// 主键, 新建时为新的 GUID 字符串
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
}
