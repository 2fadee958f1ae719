using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Common.NETCore.Extensions;

/// <summary>
/// Value, text and JSON conversions.
/// </summary>
public static class ConvertExtension
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles
    };

    /// <summary>
    /// Converts text to the given type: numbers, bool, enums, Guid, DateTime and their nullable
    /// forms. Null or empty text gives null for a nullable or reference type.
    /// </summary>
    public static object? ConvertTo(this string? value, Type type)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        if (string.IsNullOrEmpty(value) && (underlying != null || !type.IsValueType))
            return type == typeof(string) ? value : null;

        var target = underlying ?? type;
        if (target == typeof(string))
            return value;
        if (target.IsEnum)
            return Enum.Parse(target, value!, true);
        if (target == typeof(Guid))
            return Guid.Parse(value!);
        if (target == typeof(DateTime))
            return DateTime.Parse(value!, CultureInfo.InvariantCulture);
        if (typeof(IConvertible).IsAssignableFrom(target))
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        return TypeDescriptor.GetConverter(target).ConvertFromInvariantString(value!);
    }

    /// <summary>
    /// Serializes to JSON text; reference cycles are cut instead of throwing.
    /// </summary>
    public static string ToJson(this object? value) => JsonSerializer.Serialize(value, JsonOptions);

    /// <summary>
    /// Deserializes JSON text.
    /// </summary>
    public static T? JsonTo<T>(this string json) => JsonSerializer.Deserialize<T>(json, JsonOptions);

    /// <summary>
    /// Formats a time with the given format.
    /// </summary>
    public static string ToDateTimeString(this DateTime dateTime, string format) => dateTime.ToString(format, CultureInfo.InvariantCulture);
}
