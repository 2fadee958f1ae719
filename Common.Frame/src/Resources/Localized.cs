namespace Common.Frame.Resources;

/// <summary>
/// 本地化消息格式
/// </summary>
public static class Localized
{
    /// <summary>
    /// 必填, {0} 为字段名称
    /// </summary>
    public const string Required = "{0}不能为空";
}
