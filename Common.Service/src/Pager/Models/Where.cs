using System.Text.Json.Serialization;

namespace Common.Service.Pager.Models;

/// <summary>
/// Logic joins this condition to the ones before it. Value holds comma-separated items for In,
/// NotIn and Between.
/// </summary>
public class Where
{
    /// <summary>
    ///     逻辑
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public WhereLogic Logic { get; set; }

    /// <summary>
    ///     字段名
    /// </summary>
    public required string Field { get; set; }

    /// <summary>
    ///     运算符
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public WhereOperator Operator { get; set; }

    /// <summary>
    ///     值
    /// </summary>
    public required string Value { get; set; }
}
