namespace Common.Service.Dtos;

/// <summary>
/// 基础数据传输对象
/// </summary>
public class BaseDto
{
    /// <summary>
    /// 主键, 新建时为新的 GUID 字符串, 保存前即可用来关联
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
}
