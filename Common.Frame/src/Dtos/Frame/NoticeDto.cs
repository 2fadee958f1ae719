using Common.Service.Dtos;
namespace Common.Frame.Dtos.Frame;


/// <summary>
/// 公告数据传输对象
/// </summary>
public class NoticeDto : AuditDto
{
    /// <summary>
    /// 发起人
    /// </summary>
    public required string UserId { get; set; }
    /// <summary>
    /// 标题
    /// </summary>
    public required string Title { get; set; }
    /// <summary>
    /// 内容
    /// </summary>
    public string? Content { get; set; }
    /// <summary>
    /// 类型 系统通知，用户消息，待办事项，操作提示
    /// </summary>
    public required string Type { get; set; }
    /// <summary>
    /// 等级
    /// </summary>
    public required string Level { get; set; }
    /// <summary>
    /// 状态 未发布，已发布，已撤回
    /// </summary>
    public required string State { get; set; }
    /// <summary>
    /// 目标 全体，指定用户
    /// </summary>
    public required string Target { get; set; }
    /// <summary>
    /// 目标用户 全体通知可忽略此字段
    /// </summary>
    public string[]? TargetUsers { get; set; }
    /// <summary>
    /// 发布时间
    /// </summary>
    public DateTime? PublishTime { get; set; }
    /// <summary>
    /// 撤回时间
    /// </summary>
    public DateTime? RevokeTime { get; set; }
    /// <summary>
    /// 未读 已读
    /// </summary>
    public bool IsRead { get; set; }
}
