using static Common.Frame.Enums.EventBus;

namespace Common.Frame.Options
{
    /// <summary>
    /// FrameOption
    /// </summary>
    public class FrameOption
    {
        /// <inheritdoc />
        public DatabaseOption Database { get; set; } = new DatabaseOption();

        /// <inheritdoc />
        public CacheOption Cache { get; set; } = new CacheOption();

        /// <inheritdoc />
        public EventBusOption EventBus { get; set; } = new EventBusOption();

        /// <inheritdoc />
        public CronTaskOption CronTask { get; set; } = new CronTaskOption();
    }

    /// <summary>
    /// 数据库配置
    /// </summary>
    public class DatabaseOption
    {
        /// <summary>
        /// 启用
        /// </summary>
        public bool IsEnable { get; set; }

        /// <summary>
        /// 提供者
        /// </summary>
        public Common.Frame.Enums.Database.Provider Provider { get; set; }

        /// <summary>
        /// 连接字符串
        /// </summary>
        public string? ConnectionString { get; set; }

        /// <summary>
        /// 启用拆分查询
        /// </summary>
        public bool EnableSplitQuery { get; set; }

        /// <summary>
        /// 启用自定义检查
        /// </summary>
        public bool EnableChecks { get; set; }

        /// <summary>
        /// 启用记录敏感数据日志，开启后会导致日志数据量暴增，请确保你知道这个功能的作用
        /// </summary>
        public bool EnableSensitiveDataLogging { get; set; }

        /// <summary>
        /// 启用详细错误，开启后会导致日志数据量暴增，请确保你知道这个功能的作用
        /// </summary>
        public bool EnableDetailedErrors { get; set; }

        /// <summary>
        /// 启用数据审计
        /// </summary>
        public bool EnableDataAudit { get; set; }

        /// <summary>
        /// 重置数据
        /// </summary>
        public bool IsResetData { get; set; }
    }

    /// <summary>
    /// 缓存配置
    /// </summary>
    public class CacheOption
    {
        /// <summary>
        /// 启用
        /// </summary>
        public bool IsEnable { get; set; }

        /// <summary>
        /// 提供者
        /// </summary>
        public Common.Frame.Enums.Cache.Provider Provider { get; set; }

        /// <summary>
        /// 连接字符串
        /// </summary>
        public string? ConnectionString { get; set; }
    }

    /// <summary>
    /// 事件总线配置
    /// </summary>
    public class EventBusOption
    {
        /// <summary>
        /// 启用
        /// </summary>
        public bool IsEnable { get; set; }

        /// <summary>
        /// 存储提供者
        /// </summary>
        public StorageProvider StorageProvider { get; set; }

        /// <summary>
        /// 存储连接字符串
        /// </summary>
        public string? StorageConnectionString { get; set; }

        /// <summary>
        /// 传输提供者
        /// </summary>
        public TransportProvider TransportProvider { get; set; }

        /// <summary>
        /// 传输连接字符串
        /// </summary>
        public string? TransportConnectionString { get; set; }
    }

    /// <summary>
    /// 定时任务配置
    /// </summary>
    public class CronTaskOption
    {
        /// <summary>
        /// 启用
        /// </summary>
        public bool IsEnable { get; set; }

        /// <summary>
        /// 提供者
        /// </summary>
        public Common.Frame.Enums.CronTask.Provider Provider { get; set; }

        /// <summary>
        /// 连接字符串
        /// </summary>
        public string? ConnectionString { get; set; }
    }
}
