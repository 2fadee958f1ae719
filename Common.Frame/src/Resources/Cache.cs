/*
 * Keeps an in-memory label map, filled once from an embedded JSON resource, for lookups by key.
 */
using System.Text.Json;

namespace Common.Frame.Resources;

/// <summary>
/// 语言缓存, 读取程序集内的语言数据文件 lang.json
/// </summary>
public static class Cache
{
    /// <summary>
    /// Filled by the static initializer on first use; if Load throws, every access fails with
    /// TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = Load();

    /// <summary>
    /// 键的名称, 未知的键返回键本身
    /// </summary>
    public static string Lang(string key) => Labels.TryGetValue(key, out var label) ? label : key;

    private static Dictionary<string, string> Load()
    {
        using var stream = typeof(Cache).Assembly.GetManifestResourceStream("Common.Frame.Resources.lang.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
