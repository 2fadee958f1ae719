/*
 * Nests the cache provider choice: in-process memory or Redis.
 */
using System;

namespace Common.Frame.Enums
{
    public class Cache
    {
        /// <summary>
        /// 缓存类型
        /// </summary>
        public enum Provider
        {
            Memory,
            Redis
        }
    }
}
