using Common.Frame.Entities.Account;
using Common.Service.Entities;
using System;
using System.Collections.Generic;

namespace Common.Frame.Entities.Frame
{
    /// <summary>
    /// 通知实体
    /// </summary>
    public class NoticeEntity : AuditEntity
    {
        /// <summary>
        /// 用户ID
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
        /// 类型(公告、通知、消息)
        /// </summary>
        public required string Type { get; set; }

        /// <summary>
        /// 等级(一般、紧急、非常紧急)
        /// </summary>
        public required string Level { get; set; }

        /// <summary>
        /// 状态(待审核、默认 已发布枚举 已审核枚举、已撤消)
        /// </summary>
        public required string State { get; set; }

        /// <summary>
        /// 发送对象(全部、指定)
        /// </summary>
        public required string Target { get; set; }

        /// <summary>
        /// 接收用户
        /// </summary>
        public string[]? TargetUsers { get; set; }

        /// <summary>
        /// 发布时间
        /// </summary>
        public DateTime? PublishTime { get; set; }

        /// <summary>
        /// 撤消时间
        /// </summary>
        public DateTime? RevokeTime { get; set; }

        /// <summary>
        /// 用户
        /// </summary>
        public UserEntity? User { get; set; }

        /// <summary>
        /// 用户/通知
        /// </summary>
        public List<UserNoticeEntity> UserNotices { get; set; } = new List<UserNoticeEntity>();
    }

    /// <summary>
    /// 用户/通知
    /// </summary>
    public class UserNoticeEntity : AuditEntity
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public required string UserId { get; set; }

        /// <summary>
        /// 通知ID
        /// </summary>
        public required string NoticeId { get; set; }

        /// <summary>
        /// 是否已读
        /// </summary>
        public bool IsRead { get; set; }

        /// <summary>
        /// 阅读时间
        /// </summary>
        public DateTime? ReadTime { get; set; }

        /// <summary>
        /// 用户
        /// </summary>
        public UserEntity? User { get; set; }

        /// <summary>
        /// 通知
        /// </summary>
        public NoticeEntity? Notice { get; set; }
    }
}
