using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace Common.Mapping;

/// <summary>
/// Hybrid mapping engine for entities, DTOs, aggregates, copying and SQL projection.
/// </summary>
public sealed class Engine
{
    /// <summary>
    /// Created after the runtime in the constructor; both keep a reference to this engine.
    /// </summary>
    private readonly Projector _projector;
    private readonly MapRuntime _runtime;
    /// <summary>
    /// Concurrent because the engine can be configured and used from several threads; the key is
    /// the exact pair of source and target types.
    /// </summary>
    private readonly ConcurrentDictionary<(Type Source, Type Target), MapConfig> _configs = new();

    /// <summary>
    /// Creates an independent mapping engine.
    /// </summary>
    public Engine()
    {
        _runtime = new MapRuntime(this);
        _projector = new Projector(this);
    }

    /// <summary>
    /// Configures a typed map pair.
    /// </summary>
    /// <typeparam name="TSource">Source type.</typeparam>
    /// <typeparam name="TTarget">Target type.</typeparam>
    /// <returns>A fluent builder.</returns>
    public MapBuilder<TSource, TTarget> Configure<TSource, TTarget>() => new(this);

    /// <summary>
    /// Configures a typed map pair with delegates.
    /// </summary>
    /// <typeparam name="TSource">Source type.</typeparam>
    /// <typeparam name="TTarget">Target type.</typeparam>
    /// <param name="configure">Configuration action.</param>
    public void Configure<TSource, TTarget>(Action<MapBuilder<TSource, TTarget>> configure)
    {
        // Rejects a null action here, before a builder is created.
        ArgumentNullException.ThrowIfNull(configure);
        configure(Configure<TSource, TTarget>());
    }

    /// <summary>
    /// Creates options for one mapping operation.
    /// </summary>
    /// <param name="configure">Options configuration.</param>
    /// <returns>Per-operation mapping options.</returns>
    public MapOptions Options(Action<MapOptions>? configure)
    {
        // Unlike the mapping calls, this public entry requires a callback, so it never returns
        // null options.
        ArgumentNullException.ThrowIfNull(configure);
        return NewOptions(configure);
    }

    /// <summary>
    /// Removes all engine-local mapping configurations.
    /// </summary>
    public void Clear()
    {
        // Engine rules, projection selectors and the shared runtime cache are all reset, so no
        // compiled delegate keeps stale rules.
        _configs.Clear();
        _projector.Clear(true);
        // The runtime cache is static, so clearing one engine also drops compiled mappings that
        // other engines share.
        MapRuntime.ClearCache();
    }

    /// <summary>
    /// Copies one source instance into an existing target instance.
    /// </summary>
    /// <param name="target">Existing target instance.</param>
    /// <param name="source">Source instance.</param>
    /// <param name="configure">Optional per-operation options.</param>
    public void Assign(object target, object source, Action<MapOptions>? configure = null)
    {
        // A null on either side is a silent no-op and does not throw.
        if (target is null || source is null) return;
        _runtime.Merge(target, source, new MapContext(NewOptions(configure)));
    }

    /// <summary>
    /// Maps an object to a runtime target type.
    /// </summary>
    /// <param name="source">Source instance.</param>
    /// <param name="targetType">Target type.</param>
    /// <param name="configure">Optional per-operation options.</param>
    /// <returns>The mapped target instance.</returns>
    public object? Map(object? source, Type targetType, Action<MapOptions>? configure = null) =>
        _runtime.MapToType(source, targetType ?? throw new ArgumentNullException(nameof(targetType)), new MapContext(NewOptions(configure)));

    /// <summary>
    /// Maps an object to a generic target type.
    /// </summary>
    /// <typeparam name="T">Target type.</typeparam>
    /// <param name="source">Source instance.</param>
    /// <param name="configure">Optional per-operation options.</param>
    /// <returns>The mapped target instance.</returns>
    public T? Map<T>(object? source, Action<MapOptions>? configure = null) =>
        (T?)_runtime.MapToType(source, typeof(T), new MapContext(NewOptions(configure)));

    /// <summary>
    /// Projects an IQueryable into SQL-compatible target expressions.
    /// </summary>
    /// <typeparam name="TTarget">Target type.</typeparam>
    /// <param name="source">Source query.</param>
    /// <param name="configure">Optional per-operation options.</param>
    /// <returns>The projected query.</returns>
    public IQueryable<TTarget> ProjectTo<TTarget>(IQueryable source, Action<MapOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Selectors differ for in-memory and database providers, so the provider kind is part of
        // the projector lookup.
        var selector = _projector.Get(source.ElementType, typeof(TTarget), IsEnumerableProvider(source.Provider), NewOptions(configure));
        // Builds Queryable.Select with a quoted lambda, so the provider receives an expression
        // tree it can translate, not a delegate.
        var call = Expression.Call(typeof(Queryable), nameof(Queryable.Select), [source.ElementType, typeof(TTarget)], source.Expression, Expression.Quote(selector));
        return source.Provider.CreateQuery<TTarget>(call);
    }

    /// <summary>
    /// Matches by type name prefix, so the generic EnumerableQuery of any element type counts as
    /// in-memory.
    /// </summary>
    private static bool IsEnumerableProvider(IQueryProvider provider) => provider.GetType().FullName?.StartsWith("System.Linq.EnumerableQuery", StringComparison.Ordinal) ?? false;

    internal MapConfig GetConfig(Type sourceType, Type targetType, MapOptions? options = null)
    {
        // Engine rules are the base; options rules for the same pair are merged on top using the
        // options' name normalizer.
        var engine = _configs.TryGetValue((sourceType, targetType), out var config) ? config : MapConfig.Empty;
        var scoped = options?.Get(sourceType, targetType);
        return scoped is null ? engine : MapConfig.Merge(engine, scoped, options?.NameNormalizer);
    }

    internal void UpdateConfig(MapOptions? options, Type sourceType, Type targetType, Func<MapConfig, MapConfig> update)
    {
        ArgumentNullException.ThrowIfNull(update);
        // Options-scoped updates stay local and never touch the engine or invalidate its projector
        // cache.
        if (options is not null)
        {
            options.Update(sourceType, targetType, update);
            return;
        }

        // AddOrUpdate may run the update delegate more than once under contention, so update must
        // not have side effects.
        _ = _configs.AddOrUpdate((sourceType, targetType), _ => update(MapConfig.Empty), (_, config) => update(config));
        // Cached projection selectors embed the old config and must be rebuilt after any
        // engine-level change.
        _projector.Clear();
    }

    internal void Clear(Type sourceType, Type targetType)
    {
        _ = _configs.TryRemove((sourceType, targetType), out _);
        _projector.Clear();
    }

    private static MapOptions? NewOptions(Action<MapOptions>? configure)
    {
        // Null options means engine defaults; callers must accept a null MapOptions.
        if (configure is null) return null;
        var options = new MapOptions();
        configure(options);
        return options;
    }
}
