using Common.Service.Dtos;
namespace Common.Frame.Dtos.Frame;

/// <summary>
/// 字典数据传输对象
/// </summary>
public class DictDto : AuditDto
{
    /// <summary>
    /// 编码
    /// </summary>
    public required string Code { get; set; }
    /// <summary>
    /// 名称
    /// </summary>
    public string? Name { get; set; }
}
