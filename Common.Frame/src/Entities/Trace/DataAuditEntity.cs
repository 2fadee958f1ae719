using Common.Service.Entities;

namespace Common.Frame.Entities.Trace
{
    /// <summary>
    /// 数据审计实体
    /// </summary>
    public class DataAuditEntity : AuditEntity
    {
        /// <summary>
        /// 操作表名
        /// </summary>
        public required string TableName { get; set; }

        /// <summary>
        /// 数据状态
        /// </summary>
        public required string EntityState { get; set; }

        /// <summary>
        /// 修改之前的值(不一定都存，使用者要看具体设计)
        /// format:
        /// {"FieldK": "valueK", "Field1": value1}
        /// </summary>
        public string? OriginalValue { get; set; }

        /// <summary>
        /// 修改之后的值(不一定都存，使用者要看具体设计)
        /// format:
        /// {"FieldK": "valueK", "Field1": value1}
        /// </summary>
        public string? CurrentValue { get; set; }

        /// <summary>
        /// 实施的操作
        /// </summary>
        public string? CurrentAction { get; set; }
    }
}
