/*
 * Lenient scalar conversion that returns a default value on failure. Values already of the target
 * type pass through unchanged, and known types get dedicated parsing. Anything else goes through
 * Convert.ChangeType with the invariant culture; any exception yields the target's default instead
 * of propagating.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace Common.Mapping;

internal static class Values {
    public static object? Convert(object? value, Type targetType) {
        if (value is null) return Default(targetType);
        Type type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (type.IsInstanceOfType(value)) return value;
        if (type == typeof(bool)) {
            // Text other than 1, true, yes or on in any case gives false, so "0" and unreadable
            // input both become false.
            string text = value.ToString()?.ToLowerInvariant() ?? "";
            return text is "1" or "true" or "yes" or "on";
        }
        try {
            // Strings parse enum names case-insensitively; numbers go through Enum.ToObject.
            if (type.IsEnum) return value is string text ? Enum.Parse(type, text, true) : Enum.ToObject(type, value);
            // Unparseable text gives Guid.Empty directly rather than through the catch.
            if (type == typeof(Guid)) return Guid.TryParse(value.ToString(), out Guid guid) ? guid : Guid.Empty;
            if (type == typeof(DateTimeOffset)) return value is DateTimeOffset dto ? dto : DateTimeOffset.Parse(value.ToString()!, CultureInfo.InvariantCulture);
            if (type == typeof(TimeSpan)) return value is TimeSpan span ? span : TimeSpan.Parse(value.ToString()!, CultureInfo.InvariantCulture);
            if (type == typeof(DateOnly)) return value is DateOnly date ? date : DateOnly.Parse(value.ToString()!, CultureInfo.InvariantCulture);
            if (type == typeof(TimeOnly)) return value is TimeOnly time ? time : TimeOnly.Parse(value.ToString()!, CultureInfo.InvariantCulture);
            if (type == typeof(Uri)) return value as Uri ?? new Uri(value.ToString()!);
            if (type == typeof(Version)) return value as Version ?? Version.Parse(value.ToString()!);
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        } catch {
            // Default of the original target type, so an int? target gets null while int gets 0.
            return Default(targetType);
        }
    }

    /// <summary>
    /// Non-nullable value types get a boxed zero instance; reference and Nullable types get null.
    /// </summary>
    public static object? Default(Type type) => type.IsValueType && Nullable.GetUnderlyingType(type) is null ? DefaultCache.Get(type) : null;

    static class DefaultCache {
        static readonly ConcurrentDictionary<Type, object> Cache = [];

        /// <summary>
        /// One boxed default per type is created and then reused.
        /// </summary>
        public static object Get(Type type) => Cache.GetOrAdd(type, Activator.CreateInstance!);
    }
}
