namespace Common.Service.Entities;

/// <summary>
/// 审计实体
/// </summary>
public class AuditEntity : BaseEntity
{
    /// <summary>
    /// 是否启用
    /// </summary>
    public bool IsEnable { get; set; }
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
