/*
 * Holds one sort rule: a field path and its direction, read from JSON by enum name such as ASC.
 */
using System.Text.Json.Serialization;

namespace Common.Service.Pager.Models;

public class Order
{
    /// <summary>
    ///     字段名
    /// </summary>
    public required string Field { get; set; }

    /// <summary>
    ///     排序
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public OrderSequence Sequence { get; set; }
}
