using Common.Service.Dtos;
namespace Common.Frame.Dtos.Frame;


/// <summary>
/// 字典项数据传输对象
/// </summary>
public class DictItemDto : AuditDto
{
    /// <summary>
    /// 字典
    /// </summary>
    public required string DictId { get; set; }
    /// <summary>
    /// 编码
    /// </summary>
    public required string Code { get; set; }
    /// <summary>
    /// 名称
    /// </summary>
    public string? Name { get; set; }
    /// <summary>
    /// 值
    /// </summary>
    public int Value { get; set; }
    /// <summary>
    /// 参数
    /// </summary>
    public string? Param { get; set; }

    /// <summary>
    /// 字典
    /// </summary>
    public DictDto? Dict { get; set; }
}
