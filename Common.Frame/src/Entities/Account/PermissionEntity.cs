using Common.Service.Entities;
using System;
using System.Collections.Generic;

namespace Common.Frame.Entities.Account
{
    /// <summary>
    /// 权限实体
    /// </summary>
    public class PermissionEntity : AuditEntity
    {
        /// <summary>
        /// 父级ID
        /// </summary>
        public string? ParentId { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public required string Type { get; set; }

        /// <summary>
        /// 编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 图标
        /// </summary>
        public string? Icon { get; set; }

        /// <summary>
        /// 请求方法(GET POST PUT DELETE)
        /// </summary>
        public string? Method { get; set; }

        /// <summary>
        /// 请求目标(MENU/ACTION(对应目标ID))
        /// </summary>
        public string? Target { get; set; }

        /// <summary>
        /// 请求地址
        /// </summary>
        public string? Address { get; set; }

        /// <summary>
        /// 父级权限
        /// </summary>
        public PermissionEntity? Parent { get; set; }

        /// <summary>
        /// 子级权限
        /// </summary>
        public List<PermissionEntity> Childrens { get; set; } = new List<PermissionEntity>();

        /// <summary>
        /// 角色/权限
        /// </summary>
        public List<RolePermissionEntity> RolePermissions { get; set; } = new List<RolePermissionEntity>();
    }
}
