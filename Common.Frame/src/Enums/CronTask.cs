/*
 * Nests the task scheduling provider choice: in-process memory or one of three SQL databases.
 */
using System;

namespace Common.Frame.Enums
{
    public class CronTask
    {
        /// <summary>
        /// 任务调度类型
        /// </summary>
        public enum Provider
        {
            Memory,
            SqlServer,
            PostgreSql,
            Sqlite
        }
    }
}
