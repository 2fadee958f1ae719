/*
 * Nests the supported database providers: SQL Server, PostgreSQL and SQLite.
 */
namespace Common.Frame.Enums
{
    public class Database
    {
        /// <summary>
        /// 数据库类型
        /// </summary>
        public enum Provider
        {
            SqlServer,
            PostgreSql,
            Sqlite
        }
    }
}
