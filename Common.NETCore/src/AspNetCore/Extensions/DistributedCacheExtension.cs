/*
 * Stores values in an IDistributedCache as JSON strings through ToJson and JsonTo.
 */
using Common.NETCore.Extensions;
using Microsoft.Extensions.Caching.Distributed;

namespace Common.AspNetCore.Extensions;

/// <summary>
/// Typed values in a distributed cache, stored as JSON text.
/// </summary>
public static class DistributedCacheExtension
{
    /// <summary>
    /// A missing key gives default: null for reference types, 0 for int.
    /// </summary>
    public static T? Get<T>(this IDistributedCache cache, string key) => cache.GetString(key) is { } json ? json.JsonTo<T>() : default;

    public static async Task<T?> GetAsync<T>(this IDistributedCache cache, string key) =>
        await cache.GetStringAsync(key).ConfigureAwait(false) is { } json ? json.JsonTo<T>() : default;

    /// <summary>
    /// ToJson cuts reference cycles, so cyclic links read back as null.
    /// </summary>
    public static void Set<T>(this IDistributedCache cache, string key, T value) => cache.SetString(key, value.ToJson());

    public static Task SetAsync<T>(this IDistributedCache cache, string key, T value) => cache.SetStringAsync(key, value.ToJson());
}
