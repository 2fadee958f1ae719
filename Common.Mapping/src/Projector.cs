/*
 * Builds expression trees that turn a source type into a target type by assigning the target's
 * writable properties in a member-init expression. For each property the sources are tried in
 * order: configured rules, then the same-named source property, then a bridged collection, then a
 * flattened name. Nested objects and collections recurse through BuildNestedBody. A
 * ProjectionScope created for each built lambda caps the depth of that recursion and cuts cycles.
 * The inMemory flag switches null-safe collection handling on; when it is false, collections are
 * only cast to IEnumerable<T> with no null checks. Results are cached per source, target and flag,
 * but only when no options are passed.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace Common.Mapping;

internal sealed class Projector(Engine engine)
{
    /// <summary>
    /// Static, so every Projector shares it. It records per target type whether it counts as flat,
    /// and it is cleared only through Clear(shared: true).
    /// </summary>
    private static readonly ConcurrentDictionary<Type, bool> FlatTargets = new();
    /// <summary>
    /// inMemory is part of the key because the two modes produce different null handling for the
    /// same type pair.
    /// </summary>
    private readonly ConcurrentDictionary<(Type Source, Type Target, bool InMemory), LambdaExpression> _cache = new();

    public LambdaExpression Get(Type sourceType, Type targetType, bool inMemory, MapOptions? options = null) =>
        options is null ? _cache.GetOrAdd((sourceType, targetType, inMemory), key => Build(key.Source, key.Target, key.InMemory, null))
                        : Build(sourceType, targetType, inMemory, options);

    public void Clear(bool shared = false)
    {
        _cache.Clear();
        if (shared) FlatTargets.Clear();
    }

    private LambdaExpression Build(Type sourceType, Type targetType, bool inMemory, MapOptions? options)
    {
        var source = Expression.Parameter(sourceType, "e");
        // Each lambda gets a fresh scope, so depth and cycle tracking never carries over between
        // builds.
        var scope = new ProjectionScope();
        var body = BuildBody(source, targetType, inMemory, options, scope);
        return Expression.Lambda(Convert(body, targetType), source);
    }

    private Expression BuildBody(Expression source, Type targetType, bool inMemory, MapOptions? options, ProjectionScope scope, IReadOnlySet<string>? members = null)
    {
        var config = engine.GetConfig(source.Type, targetType, options);
        config.EnsureProjectable(source.Type, targetType);
        // A type-level converter replaces the whole body, but only when no member subset was
        // requested. An expand rule with member names therefore still binds member by member.
        if (members is null && config.ConverterExpression is not null)
            return Convert(ExpressionHelper.Replace(config.ConverterExpression.Parameters[0], source, config.ConverterExpression.Body), targetType);

        // A simple target such as a primitive can only come from a simple source. No property-wise
        // construction is tried for it.
        if (TypeRules.Simple(targetType))
        {
            if (TypeRules.Simple(source.Type)) return Convert(source, targetType);
            throw new InvalidOperationException($"ProjectTo<{targetType.Name}> cannot infer a simple target from '{source.Type.Name}'. Use ConvertUsing or map in memory.");
        }

        var bindings = new List<MemberBinding>();
        // A property that fails CanBind, has no setter or finds no value is left out of the
        // bindings. It then keeps whatever the parameterless constructor gives it.
        foreach (var target in PropertyCache.Get(targetType).Values)
            if (CanBind(config, options, members, target.Name) && target.CanWrite && TryBuildAccess(source, target, config, inMemory, options, scope, out var value))
                bindings.Add(Expression.Bind(target.Info, Convert(value, target.Type)));
        return Expression.MemberInit(Expression.New(targetType), bindings);
    }

    private static bool CanBind(MapConfig config, MapOptions? options, IReadOnlySet<string>? members, string member) =>
        (members is null || members.Count == 0 || Names.Contains(members, member, options?.NameNormalizer)) &&
        (options?.Allows(member) ?? true) && (config.Included is null || Names.Contains(config.Included, member, options?.NameNormalizer)) &&
        !Names.Contains(config.Ignored, member, options?.NameNormalizer) && options?.IsIgnored(member) != true;

    private bool TryBuildAccess(Expression source, Prop target, MapConfig config, bool inMemory, MapOptions? options, ProjectionScope scope, out Expression value)
    {
        value = null!;
        // Configured rules take precedence. Turning convention off, in the options or the config,
        // leaves only configured rules.
        if (TryBuildConfigured(source, target, config, inMemory, options, scope, out value)) return true;
        if (options?.UseConvention == false || config.UseConvention == false) return false;

        // The same-named source property is tried first. A name match whose value cannot be
        // converted or projected falls through to the later strategies.
        if (PropertyCache.TryGet(source.Type, target.Name, options?.NameNormalizer, out var property) &&
            TryUseValue(Expression.Property(source, property.Info), target.Type, inMemory, options, scope, out value) && TryApplyCondition(source, target.Name, config, ref value))
            return true;

        // Bridging is on unless the options turn it off, and it applies only to collection
        // targets.
        if (TypeRules.Collection(target.Type) && (options?.BridgeCollections ?? true) && TryBuildBridgeCollection(source, target, inMemory, options, scope, out value))
            return TryApplyCondition(source, target.Name, config, ref value);

        if (options?.Flattening == false) return false;

        var match = MapRuntime.GetFlattenMatch(source.Type, target.Name, options?.NameNormalizer);
        // Flattening needs both a source property and a property on that property's type. The
        // owner access is null-guarded, so a null owner yields the target default.
        return match.Nested is not null &&
               TryUseValue(NullSafeAccess(Expression.Property(source, match.Source.Info), match.Nested), target.Type, inMemory, options, scope, out value) &&
               TryApplyCondition(source, target.Name, config, ref value);
    }

    private static bool TryApplyCondition(Expression source, string targetName, MapConfig config, ref Expression value)
    {
        // With no rule or no condition the value stays as it is. A condition with a parameter
        // count other than one rejects the binding entirely.
        if (!config.Members.TryGetValue(targetName, out var rule) || rule.Condition is null) return true;
        if (rule.Condition.Parameters.Count != 1) return false;
        var condition = ExpressionHelper.Replace(rule.Condition.Parameters[0], source, rule.Condition.Body);
        // When the condition is false, the member gets its type's default, not its source value.
        value = Expression.Condition(condition, value, Expression.Default(value.Type));
        return true;
    }

    private bool TryBuildConfigured(Expression source, Prop target, MapConfig config, bool inMemory, MapOptions? options, ProjectionScope scope, out Expression value)
    {
        value = null!;
        // Order: explicit member expression, then mapped path, then explicit collection bridge,
        // then each nested source in configuration order. The first that succeeds wins.
        if (config.Members.TryGetValue(target.Name, out var rule) && rule.Expression is not null)
        {
            // The rule's first parameter is replaced by the current source expression, so the rule
            // body reads from whatever object is being projected at this level.
            var value2 = ExpressionHelper.Replace(rule.Expression.Parameters[0], source, rule.Expression.Body);
            return TryUseValue(value2, target.Type, inMemory, options, scope, out value) && TryApplyCondition(source, target.Name, config, ref value);
        }

        if (config.Paths.TryGetValue(target.Name, out var mappedPath))
        {
            // A mapped path can still carry an expand rule, which is why it goes through
            // TryUseConfiguredValue rather than TryUseValue.
            return TryBuildPath(source, mappedPath.Parts, null, options?.NameNormalizer, out var path) &&
                   TryUseConfiguredValue(path, target, config, inMemory, options, scope, out value) && TryApplyCondition(source, target.Name, config, ref value);
        }

        var bridge = config.GetBridge(target.Name);
        if (bridge is not null && TryBuildExplicitBridgeCollection(source, target, bridge, inMemory, options, scope, out value))
            return TryApplyCondition(source, target.Name, config, ref value);

        foreach (var nested in config.NestedSources)
            if (!nested.KeepTargets.Contains(target.Name) && TryBuildPath(source, nested.Path.Parts, target.Name, options?.NameNormalizer, out var nestedValue) &&
                TryUseValue(nestedValue, target.Type, inMemory, options, scope, out value) && TryApplyCondition(source, target.Name, config, ref value)) return true;
        return false;
    }

    private bool TryUseValue(Expression source, Type targetType, bool inMemory, MapOptions? options, ProjectionScope scope, out Expression value)
    {
        // Order: direct conversion, then element-wise projection when both sides are collections,
        // then construction of a nested object.
        if (TryConvert(source, targetType, out value)) return true;
        if (TypeRules.Collection(source.Type) && TypeRules.Collection(targetType))
        {
            value = BuildCollectionProjection(source, CollectionTypes.Element(source.Type), CollectionTypes.Element(targetType), targetType, inMemory, options, scope);
            return true;
        }
        return TryBuildReference(source, targetType, inMemory, options, scope, out value);
    }

    private static bool TryBuildPath(Expression source, string[] path, string? member, Func<string, string>? normalize, out Expression value)
    {
        value = source;
        Expression? nullTest = null;
        foreach (var name in path)
            if (!TryReadPathPart(source, name, normalize, ref value, ref nullTest)) return false;
        if (member is not null && !TryReadPathPart(source, member, normalize, ref value, ref nullTest)) return false;
        if (nullTest is not null) value = Expression.Condition(nullTest, Expression.Default(value.Type), value);
        return true;
    }

    private static bool TryReadPathPart(Expression root, string name, Func<string, string>? normalize, ref Expression value, ref Expression? nullTest)
    {
        // Any missing step fails the whole path.
        if (!PropertyCache.TryGet(value.Type, name, normalize, out var property)) { value = null!; return false; }
        if (!ReferenceEquals(value, root) && CanBeNull(value.Type))
        {
            var current = Expression.Equal(value, Expression.Constant(null, value.Type));
            nullTest = nullTest is null ? current : Expression.OrElse(nullTest, current);
        }
        value = Expression.Property(value, property.Info);
        return true;
    }

    private bool TryBuildReference(Expression source, Type targetType, bool inMemory, MapOptions? options, ProjectionScope scope, out Expression value)
    {
        value = null!;
        // A nested object is built only from a non-simple, non-enumerable source into a flat
        // target. This stops unbounded construction of rich object graphs by convention.
        if (TypeRules.Simple(source.Type) || TypeRules.Enumerable(source.Type) || TypeRules.Simple(targetType) || TypeRules.Collection(targetType) || TypeRules.Dictionary(targetType) || !IsFlatTarget(targetType)) return false;
        value = BuildNestedBody(source, targetType, inMemory, options, scope);
        return true;
    }

    private static bool IsFlatTarget(Type type) =>
        FlatTargets.GetOrAdd(type, targetType => targetType.GetConstructor(Type.EmptyTypes) is not null &&
            PropertyCache.Get(targetType).Values.Where(prop => prop.CanWrite).All(prop => TypeRules.Simple(prop.Type) || TypeRules.SimpleCollection(prop.Type)));

    private bool TryBuildExplicitBridgeCollection(Expression source, Prop target, BridgeRule bridge, bool inMemory, MapOptions? options, ProjectionScope scope, out Expression value)
    {
        value = null!;
        if (!TypeRules.Collection(target.Type) || !TryBuildPath(source, bridge.Source.Parts, null, options?.NameNormalizer, out var sourceValue) ||
            !TypeRules.Enumerable(sourceValue.Type) || sourceValue.Type == typeof(string)) return false;

        var sourceElem = CollectionTypes.Element(sourceValue.Type);
        var targetElem = CollectionTypes.Element(target.Type);
        // In memory, a null source collection becomes an empty sequence. Otherwise it is only cast
        // for the query provider.
        sourceValue = inMemory ? EmptyWhenNull(sourceValue, sourceElem) : UseEnumerable(sourceValue, sourceElem);

        var item = Expression.Parameter(sourceElem, "i");
        if (!TryBuildPath(item, bridge.Item.Parts, null, options?.NameNormalizer, out var itemValue)) return false;
        // The null check on the item is added only in memory, because the item path may
        // dereference it.
        if (inMemory && CanBeNull(sourceElem)) itemValue = Expression.Condition(Expression.Equal(item, Expression.Constant(null, sourceElem)), Expression.Default(itemValue.Type), itemValue);
        // An item that converts directly is used as is. Anything else is projected as a nested
        // object and counts against the scope depth.
        Expression body = TryConvert(itemValue, targetElem, out var staticValue) ? staticValue : BuildNestedBody(itemValue, targetElem, inMemory, options, scope);
        Expression call = Expression.Call(typeof(Enumerable), nameof(Enumerable.Select), [sourceElem, targetElem], sourceValue, Expression.Lambda(body, item));
        // Take is added only for limits from 1 to int.MaxValue minus 1, and it comes after Select
        // so it limits the projected elements.
        if (options?.CollectionLimit is > 0 and < int.MaxValue)
            call = Expression.Call(typeof(Enumerable), nameof(Enumerable.Take), [targetElem], call, Expression.Constant(options.CollectionLimit));
        value = ToTargetCollection(call, targetElem, target.Type);
        return true;
    }

    private bool TryBuildBridgeCollection(Expression source, Prop target, bool inMemory, MapOptions? options, ProjectionScope scope, out Expression value)
    {
        value = null!;
        // The convention bridge derives an item name from the target name. It then looks for an
        // enumerable source property whose element type has a property of that item name.
        var targetElem = CollectionTypes.Element(target.Type);
        var itemName = Names.Singular(target.Name);
        if (string.IsNullOrWhiteSpace(itemName)) return false;

        Prop? linkedCollection = null;
        Prop? linkedItem = null;
        var score = 0;
        foreach (var candidate in PropertyCache.Get(source.Type).Values)
        {
            var candidateScore = Names.BridgeScore(candidate.Name, target.Name, itemName, options?.NameNormalizer);
            if (candidateScore == 0 || !TypeRules.Enumerable(candidate.Type) ||
                !PropertyCache.TryGet(CollectionTypes.Element(candidate.Type), itemName, options?.NameNormalizer, out var linked)) continue;
            // A higher BridgeScore wins, and on a tie the shorter property name wins. A candidate
            // scoring 0 is never chosen.
            if (linkedCollection is null || candidateScore > score || candidateScore == score && candidate.Name.Length < linkedCollection.Name.Length)
            {
                linkedCollection = candidate; linkedItem = linked; score = candidateScore;
            }
        }
        if (linkedCollection is null || linkedItem is null) return false;

        // Each element's linked property is projected, not the element itself.
        value = BuildCollectionProjection(Expression.Property(source, linkedCollection.Info), CollectionTypes.Element(linkedCollection.Type), targetElem, target.Type, inMemory, options, scope, linkedItem);
        return true;
    }

    private Expression BuildCollectionProjection(Expression source, Type sourceElem, Type targetElem, Type targetCollection, bool inMemory, MapOptions? options, ProjectionScope scope, Prop? linkedProp = null)
    {
        source = inMemory ? EmptyWhenNull(source, sourceElem) : UseEnumerable(source, sourceElem);
        var item = Expression.Parameter(sourceElem, "i");
        Expression itemValue = linkedProp is null ? item : Expression.Property(item, linkedProp.Info);
        // When reading a property of each element in memory, a null element yields the default
        // instead of throwing.
        if (linkedProp is not null && inMemory && CanBeNull(sourceElem)) itemValue = Expression.Condition(Expression.Equal(item, Expression.Constant(null, sourceElem)), Expression.Default(itemValue.Type), itemValue);
        // If the element type is assignable as is, it is copied through without a nested build.
        Expression body = targetElem.IsAssignableFrom(itemValue.Type) ? itemValue : BuildNestedBody(itemValue, targetElem, inMemory, options, scope);
        Expression call = Expression.Call(typeof(Enumerable), nameof(Enumerable.Select), [sourceElem, targetElem], source, Expression.Lambda(body, item));
        if (options?.CollectionLimit is > 0 and < int.MaxValue)
            call = Expression.Call(typeof(Enumerable), nameof(Enumerable.Take), [targetElem], call, Expression.Constant(options.CollectionLimit));
        return ToTargetCollection(call, targetElem, targetCollection);
    }

    private static Expression NullSafeAccess(Expression owner, Prop property)
    {
        var member = Expression.Property(owner, property.Info);
        // The guard is only emitted when the owner can be null.
        return CanBeNull(owner.Type) ? Expression.Condition(Expression.Equal(owner, Expression.Constant(null, owner.Type)), Expression.Default(member.Type), member) : member;
    }
    /// <summary>
    /// True for reference types and Nullable&lt;T&gt;.
    /// </summary>
    private static bool CanBeNull(Type type) => !type.IsValueType || Nullable.GetUnderlyingType(type) is not null;
    private static Expression EmptyWhenNull(Expression source, Type elemType)
    {
        if (!CanBeNull(source.Type)) return AsEnumerable(source, elemType);
        return Expression.Condition(Expression.Equal(source, Expression.Constant(null, source.Type)), EmptyEnumerable(elemType), AsEnumerable(source, elemType));
    }
    /// <summary>
    /// Array.Empty&lt;T&gt;() cast to IEnumerable&lt;T&gt;, so both branches of the null
    /// conditional have the same type.
    /// </summary>
    private static Expression EmptyEnumerable(Type elemType) => Expression.Convert(Expression.Call(typeof(Array), nameof(Array.Empty), [elemType], []), typeof(IEnumerable<>).MakeGenericType(elemType));
    private static Expression AsEnumerable(Expression source, Type elemType)
    {
        var enumerable = typeof(IEnumerable<>).MakeGenericType(elemType);
        // Converts unless the type is exactly IEnumerable<T>, which EmptyWhenNull needs for
        // matching conditional branches.
        return source.Type == enumerable ? source : Expression.Convert(source, enumerable);
    }
    private static Expression UseEnumerable(Expression source, Type elemType)
    {
        var enumerable = typeof(IEnumerable<>).MakeGenericType(elemType);
        // Leaves any type already assignable to IEnumerable<T>, such as List<T>, unconverted, so
        // the query keeps the original member access.
        return enumerable.IsAssignableFrom(source.Type) ? source : Expression.Convert(source, enumerable);
    }
    private static Expression ToTargetCollection(Expression source, Type elemType, Type targetCollection)
    {
        // Arrays get ToArray and set types get ToHashSet. Every other collection type gets ToList,
        // so the target type must accept a List<T>.
        var method = targetCollection.IsArray ? nameof(Enumerable.ToArray)
            : TypeRules.Set(targetCollection) ? nameof(Enumerable.ToHashSet) : nameof(Enumerable.ToList);
        return Expression.Call(typeof(Enumerable), method, [elemType], source);
    }
    private static Expression Convert(Expression value, Type targetType) =>
        TryConvert(value, targetType, out var converted) ? converted : throw new InvalidOperationException($"ProjectTo cannot bind expression type '{value.Type.Name}' to target type '{targetType.Name}'. Configure an expression-based Map rule or map in memory.");
    private static bool TryConvert(Expression source, Type targetType, out Expression value)
    {
        var sourceType = Nullable.GetUnderlyingType(source.Type) ?? source.Type;
        var destinationType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (sourceType == destinationType && TypeRules.Simple(sourceType))
        {
            // For the same simple underlying type: an identical type passes through, int? to int
            // coalesces null to 0, and int to int? is a plain Convert.
            value = source.Type == targetType ? source
                : Nullable.GetUnderlyingType(source.Type) is not null && Nullable.GetUnderlyingType(targetType) is null
                    ? Expression.Coalesce(source, Expression.Default(targetType)) : Expression.Convert(source, targetType);
            return true;
        }
        // Otherwise only a reference-compatible assignment counts. No numeric widening or parsing
        // is attempted.
        if (targetType.IsAssignableFrom(source.Type)) { value = source; return true; }
        value = null!;
        return false;
    }
    private bool TryUseConfiguredValue(Expression source, Prop target, MapConfig config, bool inMemory, MapOptions? options, ProjectionScope scope, out Expression value)
    {
        var expand = config.GetExpand(target.Name);
        return expand is null ? TryUseValue(source, target.Type, inMemory, options, scope, out value) : TryBuildExpand(source, target.Type, expand, inMemory, options, scope, out value);
    }
    private bool TryBuildExpand(Expression source, Type targetType, ExpandRule expand, bool inMemory, MapOptions? options, ProjectionScope scope, out Expression value)
    {
        value = null!;
        if (TypeRules.Simple(source.Type) || TypeRules.Enumerable(source.Type) || TypeRules.Simple(targetType) || TypeRules.Collection(targetType) || TypeRules.Dictionary(targetType)) return false;
        // An empty member set in the expand rule means all members, so it is passed as null.
        value = BuildNestedBody(source, targetType, inMemory, options, scope, expand.Members.Count == 0 ? null : expand.Members);
        return true;
    }
    private Expression BuildNestedBody(Expression source, Type targetType, bool inMemory, MapOptions? options, ProjectionScope scope, IReadOnlySet<string>? members = null)
    {
        // Past the depth limit, or on a type pair already on the current path, the member gets the
        // target default instead of recursing.
        if (!scope.Enter(source.Type, targetType, options?.ProjectionDepth ?? MapOptions.DefaultProjectionDepth)) return Expression.Default(targetType);
        try
        {
            var body = BuildBody(source, targetType, inMemory, options, scope, members);
            // A nullable source produces a null-guarded body, so a null source gives the target
            // default instead of a half-built object.
            return CanBeNull(source.Type) ? Expression.Condition(Expression.Equal(source, Expression.Constant(null, source.Type)), Expression.Default(targetType), body) : body;
        }
        finally { scope.Exit(source.Type, targetType); }
    }

    /// <summary>
    /// Tracks the current recursion path. A pair may appear only once on the path, but Exit removes
    /// it, so sibling members can reuse the same pair.
    /// </summary>
    private sealed class ProjectionScope
    {
        private readonly HashSet<(Type Source, Type Target)> _path = [];
        private int _depth;
        public bool Enter(Type source, Type target, int maxDepth)
        {
            // The depth check comes first. With a limit of 2, a third nested level is refused even
            // when its type pair is new.
            if (_depth >= maxDepth || !_path.Add((source, target))) return false;
            _depth++;
            return true;
        }
        public void Exit(Type source, Type target) { _depth--; _path.Remove((source, target)); }
    }
}
