namespace Common.Service.Dtos;

/// <summary>
/// 审计数据传输对象
/// </summary>
public class AuditDto : BaseDto
{
    /// <summary>
    /// 是否启用, 新建时启用
    /// </summary>
    public bool IsEnable { get; set; } = true;
    /// <summary>
    /// 排序
    /// </summary>
    public int SortNumber { get; set; }
    /// <summary>
    /// 备注
    /// </summary>
    public string? Remark { get; set; }
    /// <summary>
    /// 扩展
    /// </summary>
    public string? Extend { get; set; }
    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime CreateAt { get; set; }
    /// <summary>
    /// 创建人
    /// </summary>
    public string? CreateBy { get; set; }
    /// <summary>
    /// 修改时间
    /// </summary>
    public DateTime UpdateAt { get; set; }
    /// <summary>
    /// 修改人
    /// </summary>
    public string? UpdateBy { get; set; }
}
