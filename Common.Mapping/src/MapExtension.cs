namespace Common.Mapping;

/// <summary>
/// Object mapping extensions on the default engine.
/// </summary>
public static class MapExtension
{
    /// <summary>
    /// Maps an object to a generic target type.
    /// </summary>
    /// <typeparam name="T">Target type.</typeparam>
    /// <param name="source">Source instance.</param>
    /// <param name="configure">Optional per-operation options.</param>
    /// <returns>The mapped target instance.</returns>
    public static T? Map<T>(this object? source, Action<MapOptions>? configure = null) => Mapper.Map<T>(source, configure);
}
