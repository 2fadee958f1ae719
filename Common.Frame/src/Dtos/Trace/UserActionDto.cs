using Common.Frame.Dtos.Account;
using Common.Service.Dtos;
namespace Common.Frame.Dtos.Trace;

/// <summary>
/// 用户行为数据传输对象
/// </summary>
public class UserActionDto : AuditDto
{
    /// <summary>
    /// 用户
    /// </summary>
    public required string UserId { get; set; }
    /// <summary>
    /// 功能
    /// </summary>
    public required string Controller { get; set; }
    /// <summary>
    /// 动作
    /// </summary>
    public string? Action { get; set; }
    /// <summary>
    /// 介质
    /// </summary>
    public string? Watch { get; set; }
    /// <summary>
    /// 请求路径
    /// </summary>
    public string? RequestUrl { get; set; }
    /// <summary>
    /// 请求令牌
    /// </summary>
    public string? RequestToken { get; set; }
    /// <summary>
    /// 响应代码
    /// </summary>
    public string? ResponseCode { get; set; }
    /// <summary>
    /// 用户代理
    /// </summary>
    public string? UserAgent { get; set; }
    /// <summary>
    /// 请求地址
    /// </summary>
    public string? IpAddress { get; set; }

    /// <summary>
    /// 用户
    /// </summary>
    public UserDto? User { get; set; }
}
