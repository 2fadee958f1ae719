using Common.Service.Entities;
using System.Collections.Generic;

namespace Common.Frame.Entities.Account
{
    /// <summary>
    /// 组织机构实体
    /// </summary>
    public class OrgEntity : AuditEntity
    {
        /// <summary>
        /// 父级ID
        /// </summary>
        public string? ParentId { get; set; }

        /// <summary>
        /// 编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 父级机构
        /// </summary>
        public OrgEntity? Parent { get; set; }

        /// <summary>
        /// 子级机构
        /// </summary>
        public List<OrgEntity> Childrens { get; set; } = new List<OrgEntity>();

        /// <summary>
        /// 用户/机构
        /// </summary>
        public List<UserOrgEntity> UserOrgs { get; set; } = new List<UserOrgEntity>();
    }
}
