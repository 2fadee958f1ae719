/*
 * Nests two event bus choices: where messages are stored, in memory or a SQL database, and which
 * channel carries them.
 */
using System;

namespace Common.Frame.Enums
{
    public class EventBus
    {
        /// <summary>
        /// 消息模式
        /// </summary>
        public enum StorageProvider
        {
            Memory,
            SqlServer,
            PostgreSql
        }

        /// <summary>
        /// 消息通道
        /// </summary>
        public enum TransportProvider
        {
            Memory,
            RabbitMQ,
            Kafka,
            Redis
        }
    }
}
