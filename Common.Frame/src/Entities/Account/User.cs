using Common.Frame.Entities.Frame;
using Common.Frame.Entities.Trace;
using Common.Service.Entities;
using System;
using System.Collections.Generic;

namespace Common.Frame.Entities.Account
{
    /// <summary>
    /// 用户实体
    /// </summary>
    public class UserEntity : AuditEntity
    {
        /// <summary>
        /// 登录名
        /// </summary>
        public required string Username { get; set; }

        /// <summary>
        /// 登录密码
        /// </summary>
        public string? Password { get; set; }

        /// <summary>
        /// 姓名
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 昵称
        /// </summary>
        public string? Nick { get; set; }

        /// <summary>
        /// 性别(男、女、未知)
        /// </summary>
        public string? Gender { get; set; }

        /// <summary>
        /// 生日
        /// </summary>
        public DateTime? Birthday { get; set; }

        /// <summary>
        /// 手机号
        /// </summary>
        public string? Phone { get; set; }

        /// <summary>
        /// 邮箱
        /// </summary>
        public string? Mail { get; set; }

        /// <summary>
        /// 头像
        /// </summary>
        public string? Avatar { get; set; }

        /// <summary>
        /// 是否登录中
        /// </summary>
        public bool IsOnline { get; set; }

        /// <summary>
        /// 是否系统超级管理用户
        /// </summary>
        public bool IsSystem { get; set; }

        /// <summary>
        /// 用户角色
        /// </summary>
        public List<UserRoleEntity> UserRoles { get; set; } = new List<UserRoleEntity>();

        /// <summary>
        /// 用户机构
        /// </summary>
        public List<UserOrgEntity> UserOrgs { get; set; } = new List<UserOrgEntity>();

        /// <summary>
        /// 用户/通知
        /// </summary>
        public List<UserNoticeEntity> UserNotices { get; set; } = new List<UserNoticeEntity>();

        /// <summary>
        /// 通知 
        /// </summary>
        public List<NoticeEntity> Notices { get; set; } = new List<NoticeEntity>();

        /// <summary>
        /// 用户操作
        /// </summary>
        public List<UserActionEntity> UserActions { get; set; } = new List<UserActionEntity>();
    }

    /// <summary>
    /// 用户角色实体
    /// </summary>
    public class UserRoleEntity : AuditEntity
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public required string UserId { get; set; }

        /// <summary>
        /// 角色ID
        /// </summary>
        public required string RoleId { get; set; }

        /// <summary>
        /// 用户
        /// </summary>
        public UserEntity? User { get; set; }

        /// <summary>
        /// 角色
        /// </summary>
        public RoleEntity? Role { get; set; }
    }

    /// <summary>
    /// 用户机构实体
    /// </summary>
    public class UserOrgEntity : AuditEntity
    {
        /// <summary>
        /// 用户ID
        /// </summary>
        public required string UserId { get; set; }

        /// <summary>
        /// 机构ID
        /// </summary>
        public required string OrgId { get; set; }

        /// <summary>
        /// 用户
        /// </summary>
        public UserEntity? User { get; set; }

        /// <summary>
        /// 机构
        /// </summary>
        public OrgEntity? Org { get; set; }
    }
}
