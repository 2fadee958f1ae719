using Common.Service.Entities;
using System.Collections.Generic;

namespace Common.Frame.Entities.Account
{
    /// <summary>
    /// 角色实体
    /// </summary>
    public class RoleEntity : AuditEntity
    {
        /// <summary>
        /// 编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 用户角色
        /// </summary>
        public List<UserRoleEntity> UserRoles { get; set; } = new List<UserRoleEntity>();

        /// <summary>
        /// 角色权限
        /// </summary>
        public List<RolePermissionEntity> RolePermissions { get; set; } = new List<RolePermissionEntity>();
    }

    /// <summary>
    /// 角色权限实体
    /// </summary>
    public class RolePermissionEntity : AuditEntity
    {
        /// <summary>
        /// 角色ID
        /// </summary>
        public required string RoleId { get; set; }

        /// <summary>
        /// 权限ID
        /// </summary>
        public required string PermissionId { get; set; }

        /// <summary>
        /// 角色
        /// </summary>
        public RoleEntity? Role { get; set; }

        /// <summary>
        /// 权限
        /// </summary>
        public PermissionEntity? Permission { get; set; }
    }
}
