using Common.Service.Dtos;
namespace Common.Frame.Dtos.Frame;


/// <summary>
/// 用户公告数据传输对象
/// </summary>
public class UserNoticeDto : AuditDto
{
    /// <summary>
    /// 用户
    /// </summary>
    public required string UserId { get; set; }
    /// <summary>
    /// 公告
    /// </summary>
    public required string NoticeId { get; set; }
    /// <summary>
    /// 阅读状态
    /// </summary>
    public bool IsRead { get; set; }
    /// <summary>
    /// 阅读时间
    /// </summary>
    public DateTime? ReadTime { get; set; }
}
