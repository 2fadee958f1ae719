using Common.Service.Dtos;
namespace Common.Frame.Dtos.Trace;

/// <summary>
/// 数据审计数据传输对象
/// </summary>
public class DataAuditDto : AuditDto
{
    /// <summary>
    /// 表名
    /// </summary>
    public required string TableName { get; set; }
    /// <summary>
    /// 实体状态 Unchanged，Detached，Added，Deleted，Modified
    /// </summary>
    public required string EntityState { get; set; }
    /// <summary>
    /// 原始数据
    /// </summary>
    public string? OriginalValue { get; set; }
    /// <summary>
    /// 当前数据
    /// </summary>
    public string? CurrentValue { get; set; }
    /// <summary>
    /// 动作  添加，修改，删除
    /// </summary>
    public string? CurrentAction { get; set; }
}
