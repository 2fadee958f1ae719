using Common.Service.Entities;

namespace Common.Frame.Entities.Frame
{
    /// <summary>
    /// 系统参数配置实体
    /// </summary>
    public class ConfigEntity : AuditEntity
    {
        /// <summary>
        /// 键
        /// </summary>
        public required string Key { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public string? Value { get; set; }
    }
}
