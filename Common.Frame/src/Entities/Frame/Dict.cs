using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Collections.Generic;
using Common.Service.Entities;
using Common.Service.Entities.Types;

namespace Common.Frame.Entities.Frame
{
    /// <summary>
    /// 数据字典实体
    /// </summary>
    public class DictEntity : AuditEntity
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
        /// 字典数据
        /// </summary>
        public List<DictItemEntity> DictItems { get; set; } = new List<DictItemEntity>();
    }

    /// <summary>
    /// 数据字典数据实体
    /// </summary>
    public class DictItemEntity : AuditEntity
    {
        /// <summary>
        /// 数据字典ID
        /// </summary>
        public required string DictId { get; set; }

        /// <summary>
        /// 编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public int Value { get; set; }

        /// <summary>
        /// 参数
        /// </summary>
        public string? Param { get; set; }

        /// <summary>
        /// 所属字典
        /// </summary>
        public DictEntity? Dict { get; set; }
    }
}
