/*
 * Holds the per-mapping rule set as an immutable value: each With method copies the affected
 * case-insensitive collections, applies one change and returns a new MapConfig, so existing
 * instances are never altered. For any one member name, a source path, an expression or resolver
 * rule, an expand, a bridge and an ignore entry push each other out, while a rule's Condition or
 * Predicate can outlive a change of value source. Merge layers a local config over a global one
 * using the same clearing rules, with local scalars winning and hook lists concatenated.
 * TryConvert, Create and the Before/After hooks serve in-memory mapping, and EnsureProjectable
 * rejects delegate-only rules before a projection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Common.Mapping;

/// <summary>
/// The primary constructor feeds the properties below; Bridges, Collections, Before and After are
/// replaced by empty instances when null, so readers never see null there, while Included and
/// UseConvention keep null as their "not set" state.
/// </summary>
sealed class MapConfig(
    IReadOnlyDictionary<string, SourcePath> Paths,
    IReadOnlyDictionary<string, MemberRule> Members,
    IReadOnlySet<string> Ignored,
    IReadOnlySet<string>? Included,
    IReadOnlyDictionary<string, ExpandRule> Expands,
    IReadOnlyList<NestedSource> NestedSources,
    LambdaExpression? ConverterExpression = null,
    Func<object, object>? Converter = null,
    Func<object, object>? Factory = null,
    IReadOnlyDictionary<string, BridgeRule>? Bridges = null,
    IReadOnlyDictionary<string, CollectionRule>? Collections = null,
    IReadOnlyList<Action<object, object>>? Before = null,
    IReadOnlyList<Action<object, object>>? After = null,
    bool? UseConvention = null)
{
    /// <summary>
    /// Shared sentinel that Merge checks by reference to skip work; its Included and UseConvention
    /// are null and every collection is empty.
    /// </summary>
    public static readonly MapConfig Empty = new(new Dictionary<string, SourcePath>(StringComparer.OrdinalIgnoreCase), new Dictionary<string, MemberRule>(StringComparer.OrdinalIgnoreCase), new HashSet<string>(StringComparer.OrdinalIgnoreCase), null, new Dictionary<string, ExpandRule>(StringComparer.OrdinalIgnoreCase), [], null, null, null);

    public IReadOnlyDictionary<string, SourcePath> Paths { get; } = Paths;
    public IReadOnlyDictionary<string, MemberRule> Members { get; } = Members;
    public IReadOnlySet<string> Ignored { get; } = Ignored;
    public IReadOnlySet<string>? Included { get; } = Included;
    public IReadOnlyDictionary<string, ExpandRule> Expands { get; } = Expands;
    public IReadOnlyList<NestedSource> NestedSources { get; } = NestedSources;
    public LambdaExpression? ConverterExpression { get; } = ConverterExpression;
    public Func<object, object>? Converter { get; } = Converter;
    public Func<object, object>? Factory { get; } = Factory;
    public IReadOnlyDictionary<string, BridgeRule> Bridges { get; } = Bridges ?? new Dictionary<string, BridgeRule>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, CollectionRule> Collections { get; } = Collections ?? new Dictionary<string, CollectionRule>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<Action<object, object>> Before { get; } = Before ?? Array.Empty<Action<object, object>>();
    public IReadOnlyList<Action<object, object>> After { get; } = After ?? Array.Empty<Action<object, object>>();

    /// <summary>
    /// Three states: null means unset, so Merge can fall back to the global value instead of
    /// overriding it with false.
    /// </summary>
    public bool? UseConvention { get; } = UseConvention;

    /// <summary>
    /// Builds a fresh OrdinalIgnoreCase dictionary so the caller can mutate it without touching
    /// this instance; ToDictionary throws if the source holds two keys that differ only in case.
    /// </summary>
    static Dictionary<string, TValue> Copy<TValue>(IReadOnlyDictionary<string, TValue> source) =>
        source.ToDictionary(e => e.Key, e => e.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only the value source is dropped from an existing rule. Its Condition or Predicate is kept,
    /// so a conditional rule survives being redirected to a path, expand or bridge. A rule without
    /// either condition is removed outright.
    /// </summary>
    static void DropValueSource(Dictionary<string, MemberRule> members, string member)
    {
        // A member with no entry goes to Remove, which then does nothing.
        if (members.TryGetValue(member, out var rule) && (rule.Condition is not null || rule.Predicate is not null))
            members[member] = rule with { Expression = null, Resolver = null };
        else
            members.Remove(member);
    }

    /// <summary>
    /// The new path becomes the member's only value source: its expression or resolver is dropped
    /// but conditions stay, it is taken out of Ignored, and any expand or bridge for it is removed;
    /// Included, nested sources and collections are passed through unchanged.
    /// </summary>
    public MapConfig WithPath(string member, SourcePath path)
    {
        var paths = Copy(Paths);
        var members = Copy(Members);
        var ignored = new HashSet<string>(Ignored, StringComparer.OrdinalIgnoreCase);
        var expands = Copy(Expands);
        var bridges = Copy(Bridges);

        paths[member] = path;
        DropValueSource(members, member);
        ignored.Remove(member);
        expands.Remove(member);
        bridges.Remove(member);

        return new MapConfig(paths, members, ignored, Included, expands, NestedSources, ConverterExpression, Converter, Factory, bridges, Collections, Before, After, UseConvention);
    }

    public MapConfig WithExpand(string member, SourcePath path, string[] members)
    {
        var paths = Copy(Paths);
        var rules = Copy(Members);
        var ignored = new HashSet<string>(Ignored, StringComparer.OrdinalIgnoreCase);
        var expands = Copy(Expands);
        var bridges = Copy(Bridges);

        paths[member] = path;
        DropValueSource(rules, member);
        ignored.Remove(member);
        // The expand shares its path with the Paths entry written above, and the listed names go
        // through Names.Normalize before being stored in a case-insensitive set.
        expands[member] = new ExpandRule(path, new HashSet<string>(Names.Normalize(members), StringComparer.OrdinalIgnoreCase));
        bridges.Remove(member);

        return new MapConfig(paths, rules, ignored, Included, expands, NestedSources, ConverterExpression, Converter, Factory, bridges, Collections, Before, After, UseConvention);
    }

    public MapConfig WithMember(string member, MemberRule rule)
    {
        var paths = Copy(Paths);
        var members = Copy(Members);
        var ignored = new HashSet<string>(Ignored, StringComparer.OrdinalIgnoreCase);
        var expands = Copy(Expands);
        var bridges = Copy(Bridges);

        // When the new rule supplies a value but no condition, the current rule's Condition and
        // Predicate are copied onto it, so a condition set earlier survives a later value source;
        // for example an existing When rule followed by an expression rule ends up as the
        // expression guarded by that When.
        if ((rule.Expression is not null || rule.Resolver is not null) && rule.Condition is null && rule.Predicate is null
            && members.TryGetValue(member, out var current))
            rule = rule with { Condition = current.Condition, Predicate = current.Predicate };

        members[member] = rule;
        // Only a rule carrying a value source clears the path, expand and bridge; a condition-only
        // rule is stored while they stay, so it can guard a member whose value comes from a path.
        if (rule.Expression is not null || rule.Resolver is not null)
        {
            paths.Remove(member);
            expands.Remove(member);
            bridges.Remove(member);
        }
        ignored.Remove(member);

        return new MapConfig(paths, members, ignored, Included, expands, NestedSources, ConverterExpression, Converter, Factory, bridges, Collections, Before, After, UseConvention);
    }

    /// <summary>
    /// Returns an all-null rule instead of null, so callers can read its fields without a null
    /// check.
    /// </summary>
    public MemberRule GetMember(string member) =>
        Members.TryGetValue(member, out var rule) ? rule : new MemberRule(null, null, null, null);

    /// <summary>
    /// Ignoring removes the member's whole rule, conditions included, rather than going through
    /// DropValueSource; names already ignored are simply added again to the set.
    /// </summary>
    public MapConfig WithIgnored(string[] members)
    {
        var paths = Copy(Paths);
        var rules = Copy(Members);
        var ignored = new HashSet<string>(Ignored, StringComparer.OrdinalIgnoreCase);
        var expands = Copy(Expands);
        var bridges = Copy(Bridges);

        foreach (var member in members)
        {
            ignored.Add(member);
            paths.Remove(member);
            rules.Remove(member);
            expands.Remove(member);
            bridges.Remove(member);
        }

        return new MapConfig(paths, rules, ignored, Included, expands, NestedSources, ConverterExpression, Converter, Factory, bridges, Collections, Before, After, UseConvention);
    }

    /// <summary>
    /// Included starts as null, meaning no include list; the first call creates the set and later
    /// calls union into it, so the list only grows.
    /// </summary>
    public MapConfig WithIncluded(string[] members)
    {
        var included = new HashSet<string>(Included ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        included.UnionWith(members);
        return new MapConfig(Paths, Members, Ignored, included, Expands, NestedSources, ConverterExpression, Converter, Factory, Bridges, Collections, Before, After, UseConvention);
    }

    public MapConfig WithNested(SourcePath path)
    {
        // Any nested source whose path text matches under Names.Same is dropped and a fresh one
        // with an empty KeepTargets set is appended, so registering the same path again resets its
        // keep list and moves it to the end.
        var nested = NestedSources.Where(e => !Names.Same(e.Path.Text, path.Text)).Append(new NestedSource(path, new HashSet<string>(StringComparer.OrdinalIgnoreCase))).ToArray();
        return new MapConfig(Paths, Members, Ignored, Included, Expands, nested, ConverterExpression, Converter, Factory, Bridges, Collections, Before, After, UseConvention);
    }

    /// <summary>
    /// Only nested sources whose path matches are changed; when none matches, the returned config
    /// has the same nested sources and the names are not recorded anywhere.
    /// </summary>
    public MapConfig WithNestedKeep(string path, string[] members)
    {
        var nested = NestedSources.Select(rule =>
        {
            if (!Names.Same(rule.Path.Text, path)) return rule;
            var keep = new HashSet<string>(rule.KeepTargets, StringComparer.OrdinalIgnoreCase);
            keep.UnionWith(members);
            return rule with { KeepTargets = keep };
        }).ToArray();
        return new MapConfig(Paths, Members, Ignored, Included, Expands, nested, ConverterExpression, Converter, Factory, Bridges, Collections, Before, After, UseConvention);
    }

    /// <summary>
    /// Setting a converter passes null for Factory, so a factory registered earlier is discarded.
    /// </summary>
    public MapConfig WithConverter(LambdaExpression expression, Func<object, object> converter) =>
        new(Paths, Members, Ignored, Included, Expands, NestedSources, expression, converter, null, Bridges, Collections, Before, After, UseConvention);

    public MapConfig WithFactory(Func<object, object> factory) =>
        new(Paths, Members, Ignored, Included, Expands, NestedSources, ConverterExpression, Converter, factory, Bridges, Collections, Before, After, UseConvention);

    /// <summary>
    /// Unlike WithPath and WithExpand, a bridge removes the member's path instead of setting one,
    /// since the bridge holds both the source and item paths itself.
    /// </summary>
    public MapConfig WithBridge(string member, SourcePath source, SourcePath item)
    {
        var paths = Copy(Paths);
        var members = Copy(Members);
        var ignored = new HashSet<string>(Ignored, StringComparer.OrdinalIgnoreCase);
        var expands = Copy(Expands);
        var bridges = Copy(Bridges);

        paths.Remove(member);
        DropValueSource(members, member);
        ignored.Remove(member);
        expands.Remove(member);
        bridges[member] = new BridgeRule(source, item);

        return new MapConfig(paths, members, ignored, Included, expands, NestedSources, ConverterExpression, Converter, Factory, bridges, Collections, Before, After, UseConvention);
    }

    /// <summary>
    /// Collection rules sit beside the value sources and clear nothing; a second call for the same
    /// member replaces the first.
    /// </summary>
    public MapConfig WithCollection(string member, CollectionRule rule)
    {
        var collections = Copy(Collections);
        collections[member] = rule;
        return new MapConfig(Paths, Members, Ignored, Included, Expands, NestedSources, ConverterExpression, Converter, Factory, Bridges, collections, Before, After, UseConvention);
    }

    /// <summary>
    /// Appending keeps registration order, which ApplyBefore follows when it runs the hooks.
    /// </summary>
    public MapConfig WithBefore(Action<object, object> action) =>
        new(Paths, Members, Ignored, Included, Expands, NestedSources, ConverterExpression, Converter, Factory, Bridges, Collections, Before.Append(action).ToArray(), After, UseConvention);

    public MapConfig WithAfter(Action<object, object> action) =>
        new(Paths, Members, Ignored, Included, Expands, NestedSources, ConverterExpression, Converter, Factory, Bridges, Collections, Before, After.Append(action).ToArray(), UseConvention);

    public MapConfig WithConvention(bool enabled = true) =>
        new(Paths, Members, Ignored, Included, Expands, NestedSources, ConverterExpression, Converter, Factory, Bridges, Collections, Before, After, enabled);

    /// <summary>
    /// True only when nothing has been set at all; Merge treats such a local config like Empty and
    /// returns the global one.
    /// </summary>
    public bool IsEmpty =>
        Paths.Count == 0 &&
        Members.Count == 0 &&
        Ignored.Count == 0 &&
        Included is null &&
        Expands.Count == 0 &&
        NestedSources.Count == 0 &&
        Bridges.Count == 0 &&
        Collections.Count == 0 &&
        Before.Count == 0 &&
        After.Count == 0 &&
        ConverterExpression is null &&
        Converter is null &&
        Factory is null &&
        !UseConvention.HasValue;

    /// <summary>
    /// The compiled delegate wins over the expression when both are set; the method returns true
    /// even when the conversion yields null, so false means only that no converter is configured.
    /// </summary>
    public bool TryConvert(object source, out object? value)
    {
        if (Converter is not null)
        {
            value = Converter(source);
            return true;
        }
        if (ConverterExpression is not null)
        {
            value = ExpressionHelper.Invoke(ConverterExpression, source);
            return true;
        }
        value = null;
        return false;
    }

    public void EnsureProjectable(Type sourceType, Type targetType)
    {
        // Checks stop at the first rule found, whose name appears in the exception message; a
        // ConverterExpression alone and a member's Condition are allowed, whereas delegates,
        // hooks, resolvers and Predicates are not.
        if (Converter is not null) ThrowProjectTo(sourceType, targetType, "ConvertWith");
        if (Factory is not null) ThrowProjectTo(sourceType, targetType, "ConstructWith");
        if (Before.Count > 0 || After.Count > 0) ThrowProjectTo(sourceType, targetType, "BeforeMap/AfterMap");
        foreach (var (name, rule) in Members)
        {
            if (rule.Resolver is not null) ThrowProjectTo(sourceType, targetType, $"Resolve({name})");
            if (rule.Predicate is not null) ThrowProjectTo(sourceType, targetType, $"WhenRuntime({name})");
        }
    }

    static void ThrowProjectTo(Type sourceType, Type targetType, string rule) =>
        throw new InvalidOperationException($"ProjectTo<{targetType.Name}> cannot use runtime rule '{rule}' from '{sourceType.Name}'. Use expression-based Map/When/ConvertUsing or switch to in-memory Map.");

    public object Create(object source, Type targetType)
    {
        // A missing factory, or one that returns null, falls back to ObjectFactory.Create; the
        // result must be assignable to targetType, so a factory returning an unrelated type throws
        // here.
        var value = Factory?.Invoke(source) ?? ObjectFactory.Create(targetType);
        if (!targetType.IsInstanceOfType(value))
            throw new InvalidOperationException($"Factory result must be assignable to '{targetType.Name}'.");
        return value;
    }

    public void ApplyBefore(object source, object target)
    {
        foreach (var action in Before) action(source, target);
    }

    public void ApplyAfter(object source, object target)
    {
        foreach (var action in After) action(source, target);
    }

    public CollectionRule? GetCollection(string member) =>
        Collections.TryGetValue(member, out var rule) ? rule : null;

    public ExpandRule? GetExpand(string member) =>
        Expands.TryGetValue(member, out var rule) ? rule : null;

    public BridgeRule? GetBridge(string member) =>
        Bridges.TryGetValue(member, out var rule) ? rule : null;

    /// <summary>
    /// Local sections are applied in a fixed order (ignored, paths, member rules, expands,
    /// bridges), so a later section can undo an earlier one: a local config that ignores Name and
    /// also maps a path for it ends with the path.
    /// </summary>
    public static MapConfig Merge(MapConfig global, MapConfig local, Func<string, string> normalize)
    {
        // Only the Empty instance itself short-circuits on the global side; an empty global built
        // elsewhere still goes through the full merge.
        if (ReferenceEquals(global, Empty)) return local;
        if (ReferenceEquals(local, Empty) || local.IsEmpty) return global;

        var paths = Copy(global.Paths);
        var members = Copy(global.Members);
        var ignored = new HashSet<string>(global.Ignored, StringComparer.OrdinalIgnoreCase);
        var included = MergeIncluded(global.Included, local.Included, normalize);
        var expands = Copy(global.Expands);
        var bridges = Copy(global.Bridges);
        var collections = Copy(global.Collections);

        foreach (var member in local.Ignored)
        {
            ignored.Add(member);
            paths.Remove(member);
            members.Remove(member);
            expands.Remove(member);
            bridges.Remove(member);
        }
        foreach (var (member, path) in local.Paths)
        {
            paths[member] = path;
            // A local path removes the global member rule entirely, conditions included, unlike
            // WithPath, which keeps them through DropValueSource.
            members.Remove(member);
            ignored.Remove(member);
            expands.Remove(member);
            bridges.Remove(member);
        }
        foreach (var (member, rule) in local.Members)
        {
            // A local condition-only rule keeps the global value source and swaps in its own
            // conditions; for example, a global expression rule plus a local When rule gives that
            // expression guarded by the local When.
            if (rule.Expression is null && rule.Resolver is null && members.TryGetValue(member, out var current))
                members[member] = current with { Condition = rule.Condition, Predicate = rule.Predicate };
            else
                members[member] = rule;
            if (rule.Expression is not null || rule.Resolver is not null)
            {
                paths.Remove(member);
                expands.Remove(member);
                bridges.Remove(member);
            }
            ignored.Remove(member);
        }
        foreach (var (member, expand) in local.Expands)
        {
            paths[member] = expand.Path;
            DropValueSource(members, member);
            ignored.Remove(member);
            expands[member] = expand;
            bridges.Remove(member);
        }
        // Local nested sources replace global ones with the same path text; the remaining global
        // entries come first, then all local ones in their order.
        var localPaths = local.NestedSources.Select(e => e.Path.Text).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var nested = global.NestedSources.Where(e => !localPaths.Contains(e.Path.Text))
            .Concat(local.NestedSources).ToArray();
        foreach (var (member, bridge) in local.Bridges)
        {
            paths.Remove(member);
            DropValueSource(members, member);
            ignored.Remove(member);
            expands.Remove(member);
            bridges[member] = bridge;
        }
        foreach (var (member, rule) in local.Collections)
            collections[member] = rule;
        // For scalars the local value wins only when it is non-null; hooks are concatenated global
        // first, so global Before and After actions run ahead of local ones.
        return new MapConfig(paths, members, ignored, included, expands, nested, local.ConverterExpression ?? global.ConverterExpression,
            local.Converter ?? global.Converter, local.Factory ?? global.Factory, bridges, collections,
            global.Before.Concat(local.Before).ToArray(), global.After.Concat(local.After).ToArray(), local.UseConvention ?? global.UseConvention);
    }

    /// <summary>
    /// When only one side has an include list, that list is kept as it is; when both do, only
    /// global names that Names.Contains finds in the local list under normalize survive, so global
    /// {A, B} with local {B, C} gives {B}.
    /// </summary>
    static IReadOnlySet<string>? MergeIncluded(IReadOnlySet<string>? global, IReadOnlySet<string>? local, Func<string, string> normalize)
    {
        if (global is null) return local;
        if (local is null) return global;
        return global.Where(member => Names.Contains(local, member, normalize)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
