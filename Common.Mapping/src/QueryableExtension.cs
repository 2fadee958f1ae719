using System.Linq.Expressions;

namespace Common.Mapping;

/// <summary>
/// SQL projection extensions for EF Core and relational LINQ providers.
/// </summary>
public static class QueryableExtension
{
    /// <summary>
    /// Translates an IQueryable projection into target-type expressions.
    /// </summary>
    /// <typeparam name="TTarget">Target type.</typeparam>
    /// <param name="source">Source query.</param>
    /// <returns>The projected query.</returns>
    public static IQueryable<TTarget> ProjectTo<TTarget>(this IQueryable source) => Mapper.Default.ProjectTo<TTarget>(source);

    /// <summary>
    /// Translates an IQueryable projection with per-call options.
    /// </summary>
    /// <typeparam name="TTarget">Target type.</typeparam>
    /// <param name="source">Source query.</param>
    /// <param name="configure">Per-call options callback.</param>
    /// <returns>The projected query.</returns>
    public static IQueryable<TTarget> ProjectTo<TTarget>(this IQueryable source, Action<MapOptions> configure) => Mapper.Default.ProjectTo<TTarget>(source, configure);

    /// <summary>
    /// Translates an IQueryable projection using the provided engine.
    /// </summary>
    /// <typeparam name="TTarget">Target type.</typeparam>
    /// <param name="source">Source query.</param>
    /// <param name="engine">Engine whose configuration should apply.</param>
    /// <param name="configure">Optional per-call options.</param>
    /// <returns>The projected query.</returns>
    public static IQueryable<TTarget> ProjectTo<TTarget>(this IQueryable source, Engine engine, Action<MapOptions>? configure = null)
    {
        // Only the engine is checked here; a null source is rejected by Engine.ProjectTo.
        ArgumentNullException.ThrowIfNull(engine);
        // Rules and cached selectors come from this engine, not from Mapper.Default.
        return engine.ProjectTo<TTarget>(source, configure);
    }
}
