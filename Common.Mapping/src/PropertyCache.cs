using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace Common.Mapping;

/// <summary>
/// Shared reflection cache for the mapping pipeline.
/// Builds compiled accessors once per type so hot mapping paths avoid repeated reflection.
/// </summary>
internal static class PropertyCache
{
    private static readonly ConcurrentDictionary<Type, IReadOnlyDictionary<string, Prop>> Cache = new();

    private static readonly ConcurrentDictionary<Type, IReadOnlyDictionary<string, Prop>> FlexibleCache = new();

    private static readonly ConcurrentDictionary<(Type, Type, bool), Action<object, object>?> ScalarCache = new();

    // Copies same-named scalar properties. Candidate pairs are cached by type;
    // direct member reads and writes are executed without reflection on each object.
    public static bool TryCopyScalars(object source, object target, bool overwrite)
    {
        // The overwrite flag is part of the key because it changes the compiled body. A null
        // result is cached too, so a pair that has no fast path is not analysed again.
        var copy = ScalarCache.GetOrAdd((source.GetType(), target.GetType(), overwrite), pair =>
        {
            // Value-type targets get no fast path, because assigning through a converted copy
            // would not change the caller's boxed object.
            if (!pair.Item2.IsClass)
                return null;

            var sources = Get(pair.Item1);
            var targets = Get(pair.Item2);

            // Entity conversion promises a materialized destination, not only shallow values.
            var complete = pair.Item2.Name.EndsWith("Entity", StringComparison.Ordinal);

            var sourceParameter = Expression.Parameter(typeof(object), "source");
            var targetParameter = Expression.Parameter(typeof(object), "target");
            var statements = new List<Expression>();

            foreach (var property in targets.Values)
            {
                // For a target type whose name does not end in "Entity", every target property is
                // checked. For an "Entity" target, only its simple and simple-collection
                // properties are checked.
                if (!complete || TypeRules.Simple(property.Type) || TypeRules.SimpleCollection(property.Type))
                {
                    // A checked property must be simple and have a same-named source property of
                    // exactly the same type. Otherwise the whole pair returns false and the caller
                    // falls back.
                    if (!TypeRules.Simple(property.Type) || !sources.TryGetValue(property.Name, out var value) || value.Type != property.Type)
                        return null;
                }
            }

            foreach (var property in sources.Values)
            {
                // Only writable, simple, same-named target properties get a copy step. Every other
                // source property is skipped here.
                if (!targets.TryGetValue(property.Name, out var target) || !target.CanWrite || !TypeRules.Simple(target.Type))
                    continue;

                var value = Expression.Variable(property.Type, "value");
                var read = Expression.Assign(
                    value,
                    Expression.Property(Expression.Convert(sourceParameter, pair.Item1), property.Info));

                Expression write = Expression.Assign(
                    Expression.Property(Expression.Convert(targetParameter, pair.Item2), target.Info),
                    value);

                // Skip null only for a nullable source. A non-nullable value type has no null value.
                if (!overwrite && (!property.Type.IsValueType || Nullable.GetUnderlyingType(property.Type) is not null))
                {
                    // Without overwrite, a null source value leaves the target's current value in
                    // place.
                    write = Expression.IfThen(
                        Expression.NotEqual(value, Expression.Constant(null, property.Type)),
                        write);
                }

                // Each pair gets its own block-scoped variable, so the source getter runs once per
                // property.
                statements.Add(Expression.Block([value], read, write));
            }

            // Expression.Block throws when given no expressions. This keeps a pair with no
            // copyable properties valid and void-typed.
            statements.Add(Expression.Empty());
            return Expression.Lambda<Action<object, object>>(
                Expression.Block(statements),
                sourceParameter,
                targetParameter).Compile();
        });

        if (copy is null)
            return false;

        copy(source, target);
        return true;
    }

    // Caches public readable properties and compiled accessors for one CLR type.
    public static IReadOnlyDictionary<string, Prop> Get(Type type)
    {
        return Cache.GetOrAdd(type, Build);
    }

    public static bool TryGet(Type type, string name, Func<string, string>? normalize, out Prop prop)
    {
        var map = Get(type);
        // The primary map ignores case, so "id" finds "Id" before any normalizer runs.
        if (map.TryGetValue(name, out prop!))
            return true;

        if (normalize is null)
            return false;

        // The common convention lookup has a cached normalized name index.
        if (normalize == Names.Flexible)
            return FlexibleCache.GetOrAdd(type, BuildFlexible).TryGetValue(Names.Flexible(name), out prop!);

        var wanted = Names.Apply(normalize, name);
        // The scan costs one normalization per property on every call. The first match in
        // enumeration order wins.
        foreach (var item in map.Values)
            if (Names.Same(Names.Apply(normalize, item.Name), wanted))
            {
                prop = item;
                return true;
            }

        return false;
    }

    // Builds the public property metadata and compiled getter/setter pair.
    private static IReadOnlyDictionary<string, Prop> Build(Type type)
    {
        var infos = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        // Property names that differ only in case share one entry, and the later one overwrites
        // the earlier.
        var map = new Dictionary<string, Prop>(infos.Length, StringComparer.OrdinalIgnoreCase);
        foreach (var info in infos)
        {
            // Indexers and write-only properties are excluded, because the getter below takes no
            // arguments.
            if (!info.CanRead || info.GetIndexParameters().Length > 0)
                continue;

            var propertyType = info.PropertyType;
            var item = TypeRules.Collection(propertyType)
                ? CollectionTypes.Element(propertyType)
                : TypeRules.Dictionary(propertyType)
                    ? CollectionTypes.DictionaryValue(propertyType)
                    : null;
            map[info.Name] = new(info.Name, propertyType, info, Getter(type, info), Setter(type, info), info.CanWrite, item);
        }

        return map;
    }

    // Builds a separate normalized index so the primary cache has one meaning.
    private static IReadOnlyDictionary<string, Prop> BuildFlexible(Type type)
    {
        var source = Get(type);
        var map = new Dictionary<string, Prop>(source.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var item in source.Values)
            map.TryAdd(Names.Flexible(item.Name), item);

        return map;
    }

    // Compiles a typed property getter once so later mapping calls are delegate invocations.
    private static Func<object, object?> Getter(Type type, PropertyInfo prop)
    {
        var obj = Expression.Parameter(typeof(object), "obj");

        return Expression.Lambda<Func<object, object?>>(
            Expression.Convert(
                Expression.Property(Expression.Convert(obj, type), prop),
                typeof(object)),
            obj).Compile();
    }

    // Read-only properties still need a stable delegate, so they receive a safe no-op.
    private static Action<object, object?> Setter(Type type, PropertyInfo prop)
    {
        if (!prop.CanWrite)
            return static (_, _) =>
            {
            };

        var obj = Expression.Parameter(typeof(object), "obj");
        var val = Expression.Parameter(typeof(object), "val");

        return Expression.Lambda<Action<object, object?>>(
            Expression.Assign(
                Expression.Property(
                    type.IsValueType ? Expression.Unbox(obj, type) : Expression.Convert(obj, type),
                    prop),
                Expression.Convert(val, prop.PropertyType)),
            obj,
            val).Compile();
    }
}
