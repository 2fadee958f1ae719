using System.Linq.Expressions;
using System.Reflection;

namespace Common.Mapping;

/// <summary>
/// Static convenience facade.
/// </summary>
public static class Mapper
{
    /// <summary>
    /// Default mapper instance.
    /// </summary>
    public static Engine Default { get; } = new();

    /// <summary>
    /// Creates an independent mapping engine.
    /// </summary>
    /// <returns>A mapping engine.</returns>
    public static Engine Create() => new();

    /// <summary>
    /// Creates and configures an independent mapping engine.
    /// </summary>
    /// <param name="configure">Configuration action.</param>
    /// <returns>A configured mapping engine.</returns>
    public static Engine Create(Action<Engine> configure)
    {
        // Rejects a null action before an engine is built.
        ArgumentNullException.ThrowIfNull(configure);
        var engine = new Engine();
        // Configuration runs before the engine is returned, so callers never see a half-configured
        // engine.
        configure(engine);
        return engine;
    }

    /// <summary>
    /// Configures a typed map pair on the default engine.
    /// </summary>
    /// <typeparam name="TSource">Source type.</typeparam>
    /// <typeparam name="TTarget">Target type.</typeparam>
    /// <returns>A fluent builder.</returns>
    public static MapBuilder<TSource, TTarget> Configure<TSource, TTarget>() => Default.Configure<TSource, TTarget>();

    /// <summary>
    /// Configures a typed map pair on the default engine.
    /// </summary>
    /// <typeparam name="TSource">Source type.</typeparam>
    /// <typeparam name="TTarget">Target type.</typeparam>
    /// <param name="configure">Configuration action.</param>
    public static void Configure<TSource, TTarget>(Action<MapBuilder<TSource, TTarget>> configure) => Default.Configure(configure);

    /// <summary>
    /// Creates options for one operation on the default engine.
    /// </summary>
    /// <param name="configure">Options configuration.</param>
    /// <returns>Per-operation mapping options.</returns>
    public static MapOptions Options(Action<MapOptions>? configure) => Default.Options(configure);

    /// <summary>
    /// Removes all default-engine mapping configurations.
    /// </summary>
    public static void Clear() => Default.Clear();

    /// <summary>
    /// Copies one source instance into an existing target instance.
    /// </summary>
    /// <param name="target">Existing target instance.</param>
    /// <param name="source">Source instance.</param>
    /// <param name="configure">Optional per-operation options.</param>
    public static void Assign(object target, object? source, Action<MapOptions>? configure = null) => Default.Assign(target, source!, configure);

    /// <summary>
    /// Maps an object to a runtime target type.
    /// </summary>
    /// <param name="source">Source instance.</param>
    /// <param name="targetType">Target type.</param>
    /// <param name="configure">Optional per-operation options.</param>
    /// <returns>The mapped target instance.</returns>
    public static object? Map(object? source, Type targetType, Action<MapOptions>? configure = null) => Default.Map(source, targetType, configure);

    /// <summary>
    /// Maps an object to a generic target type.
    /// </summary>
    /// <typeparam name="T">Target type.</typeparam>
    /// <param name="source">Source instance.</param>
    /// <param name="configure">Optional per-operation options.</param>
    /// <returns>The mapped target instance.</returns>
    public static T? Map<T>(object? source, Action<MapOptions>? configure = null) => Default.Map<T>(source, configure);

    /// <summary>
    /// Shallow-copies accessible scalar properties by name and matching type.
    /// </summary>
    /// <typeparam name="TSource">Source type.</typeparam>
    /// <typeparam name="TTarget">Target type.</typeparam>
    /// <param name="source">Source instance.</param>
    /// <returns>A target carrying compatible scalar values.</returns>
    public static TTarget CopyValues<TSource, TTarget>(TSource source) where TSource : class where TTarget : class => ValueCopy<TSource, TTarget>.Copy(source);

    /// <summary>
    /// A generic static class gives one compiled copier per type pair; the first call to Copy
    /// builds it lazily and thread-safely.
    /// </summary>
    private static class ValueCopy<TSource, TTarget> where TSource : class where TTarget : class
    {
        /// <summary>
        /// If Build throws, for example when TTarget has no parameterless constructor, the type
        /// initializer fails and every later call throws too.
        /// </summary>
        internal static readonly Func<TSource, TTarget> Copy = Build();

        private static Func<TSource, TTarget> Build()
        {
            var source = Expression.Parameter(typeof(TSource));
            // Only public readable, non-indexed value types and strings are read. Reference
            // members other than string are skipped, so the copy stays shallow.
            var values = typeof(TSource).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.GetMethod?.IsPublic == true && p.GetIndexParameters().Length == 0 && (p.PropertyType.IsValueType || p.PropertyType == typeof(string)))
                .ToDictionary(p => p.Name, StringComparer.Ordinal);
            // Names must match exactly (ordinal), and types must be identical; a source int does
            // not bind to a target long or int?.
            var bindings = typeof(TTarget).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.SetMethod is not null && p.GetIndexParameters().Length == 0 && values.TryGetValue(p.Name, out var value) && p.PropertyType == value.PropertyType)
                .Select(p => Expression.Bind(p, Expression.Property(source, values[p.Name])));
            // Properties with no match stay at the values set by the target's constructor.
            return Expression.Lambda<Func<TSource, TTarget>>(Expression.MemberInit(Expression.New(typeof(TTarget)), bindings), source).Compile();
        }
    }
}
