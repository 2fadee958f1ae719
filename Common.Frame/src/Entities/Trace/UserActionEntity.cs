using Common.Frame.Entities.Account;
using Common.Service.Entities;
using System;

namespace Common.Frame.Entities.Trace
{
    /// <summary>
    /// 用户操作实体
    /// </summary>
    public class UserActionEntity : AuditEntity
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public required string UserId { get; set; }

        /// <summary>
        /// 控制器
        /// </summary>
        public required string Controller { get; set; }

        /// <summary>
        /// 动作
        /// </summary>
        public string? Action { get; set; }

        /// <summary>
        /// 操作
        /// </summary>
        public string? Watch { get; set; }

        /// <summary>
        /// 请求地址
        /// </summary>
        public string? RequestUrl { get; set; }

        /// <summary>
        /// 请求令牌
        /// </summary>
        public string? RequestToken { get; set; }

        /// <summary>
        /// 响应编码
        /// </summary>
        public string? ResponseCode { get; set; }

        /// <summary>
        /// 客户端信息
        /// </summary>
        public string? UserAgent { get; set; }

        /// <summary>
        /// IP地址
        /// </summary>
        public string? IpAddress { get; set; }

        /// <summary>
        /// 用户信息
        /// </summary>
        public UserEntity? User { get; set; }
    }
}
