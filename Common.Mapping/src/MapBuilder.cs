using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Common.Mapping;

/// <summary>
/// Fluent configuration builder for one source/target direction.
/// </summary>
public sealed class MapBuilder<TSource, TTarget>
{
    /// <summary>
    /// Every change is funneled as an update function to whichever owner built this builder, so the
    /// same fluent calls work against an Engine or a MapOptions.
    /// </summary>
    private readonly Action<Func<MapConfig, MapConfig>> _apply;
    private readonly Action _clear;
    /// <summary>
    /// Text of the most recent Nested path. Later Keep calls attach to it, and it stays null until
    /// Nested is called or after Clear.
    /// </summary>
    private string? _nested;

    internal MapBuilder(Engine engine)
    {
        // Only this source/target pair is updated; the first argument is passed as null here.
        _apply = update => engine.UpdateConfig(null, typeof(TSource), typeof(TTarget), update);
        _clear = () => engine.Clear(typeof(TSource), typeof(TTarget));
    }

    internal MapBuilder(MapOptions options)
    {
        _apply = update => options.Update(typeof(TSource), typeof(TTarget), update);
        _clear = options.Clear<TSource, TTarget>;
    }

    /// <summary>
    /// Adds a dotted source member path.
    /// </summary>
    public MapBuilder<TSource, TTarget> Map(string targetMember, string sourcePath)
    {
        // Both names are resolved eagerly, so a failure in Require or Parse happens on this call
        // rather than when the update runs.
        var target = Names.Require(targetMember);
        var path = Names.Parse(sourcePath);
        Apply(config => config.WithPath(target, path));
        return this;
    }

    /// <summary>
    /// Adds a typed dotted source member path.
    /// </summary>
    public MapBuilder<TSource, TTarget> Map<TMember>(Expression<Func<TTarget, TMember>> targetMember, string sourcePath)
        => Map(Names.MemberName(targetMember), sourcePath);

    /// <summary>
    /// Adds a typed source expression.
    /// </summary>
    public MapBuilder<TSource, TTarget> Map<TTargetMember, TSourceMember>(
        Expression<Func<TTarget, TTargetMember>> targetMember,
        Expression<Func<TSource, TSourceMember>> source)
    {
        // A source expression that is a plain member chain is stored as a dotted path, the same as
        // the string overload. Any other expression is kept as an expression rule.
        if (Names.TryMemberPath(source, out var path))
            return Map(Names.MemberName(targetMember), path);

        // The expression goes in the first slot; the resolver, condition and predicate slots stay
        // null.
        Apply(config => config.WithMember(
            Names.MemberName(targetMember),
            new MemberRule(source, null, null, null)));
        return this;
    }

    /// <summary>
    /// Expands the source member with the same name as the target member.
    /// </summary>
    public MapBuilder<TSource, TTarget> Expand(string targetMember)
        => Expand(targetMember, targetMember, []);

    /// <summary>
    /// Expands a named source path into target members with the same names.
    /// </summary>
    public MapBuilder<TSource, TTarget> Expand(string targetMember, string sourcePath, params string[] members)
    {
        // Unlike Map, the names are resolved inside the update, so they are checked when the
        // update runs. The members array is passed as given; only the expression overloads
        // normalize it through MemberNames. An empty array comes from the single-name overloads.
        Apply(config => config.WithExpand(Names.Require(targetMember), Names.Parse(sourcePath), members));
        return this;
    }

    /// <summary>
    /// Expands a typed target member with itself as the source path.
    /// </summary>
    public MapBuilder<TSource, TTarget> Expand<TMember>(Expression<Func<TTarget, TMember>> targetMember)
        => Expand(Names.MemberName(targetMember));

    /// <summary>
    /// Expands a typed target member without renaming members.
    /// </summary>
    public MapBuilder<TSource, TTarget> Expand<TMember>(
        Expression<Func<TTarget, TMember>> targetMember,
        params string[] members)
        => Expand(Names.MemberName(targetMember), Names.MemberName(targetMember), members);

    /// <summary>
    /// Expands a typed source path into explicitly selected target members.
    /// </summary>
    public MapBuilder<TSource, TTarget> Expand<TTargetMember, TSourceMember>(
        Expression<Func<TTarget, TTargetMember>> targetMember,
        Expression<Func<TSource, TSourceMember>> sourcePath)
        => Expand(Names.MemberName(targetMember), Names.MemberPath(sourcePath), []);

    /// <summary>
    /// Expands a typed source path into explicitly selected target members.
    /// </summary>
    public MapBuilder<TSource, TTarget> Expand<TTargetMember, TSourceMember>(
        Expression<Func<TTarget, TTargetMember>> targetMember,
        Expression<Func<TSource, TSourceMember>> sourcePath,
        params string[] members)
        => Expand(Names.MemberName(targetMember), Names.MemberPath(sourcePath), members);

    /// <summary>
    /// Expands a typed source path into explicitly selected target members.
    /// </summary>
    public MapBuilder<TSource, TTarget> Expand<TTargetMember, TSourceMember>(
        Expression<Func<TTarget, TTargetMember>> targetMember,
        Expression<Func<TSource, TSourceMember>> sourcePath,
        params Expression<Func<TTargetMember, object?>>[] members)
        => Expand(Names.MemberName(targetMember), Names.MemberPath(sourcePath), MemberNames(members));

    /// <summary>
    /// Expands a typed source path into explicitly selected target members.
    /// </summary>
    public MapBuilder<TSource, TTarget> Expand<TMember>(
        Expression<Func<TTarget, TMember>> targetMember,
        string sourcePath,
        params string[] members)
        => Expand(Names.MemberName(targetMember), sourcePath, members);

    /// <summary>
    /// Expands a typed source path into explicitly selected target members.
    /// </summary>
    public MapBuilder<TSource, TTarget> Expand<TMember>(
        Expression<Func<TTarget, TMember>> targetMember,
        string sourcePath,
        params Expression<Func<TMember, object?>>[] members)
        => Expand(Names.MemberName(targetMember), sourcePath, MemberNames(members));

    /// <summary>
    /// Bridges a source collection through item-level source paths.
    /// </summary>
    public MapBuilder<TSource, TTarget> Bridge<TTargetItem, TSourceItem, TBridgeItem>(
        Expression<Func<TTarget, IEnumerable<TTargetItem>>> targetMember,
        Expression<Func<TSource, IEnumerable<TSourceItem>>> sourceCollection,
        Expression<Func<TSourceItem, TBridgeItem>> item)
        => Bridge(Names.MemberName(targetMember), Names.MemberPath(sourceCollection), Names.MemberPath(item));

    /// <summary>
    /// Bridges a source collection through item-level source paths.
    /// </summary>
    public MapBuilder<TSource, TTarget> Bridge(string targetMember, string sourceCollectionPath, string itemPath)
    {
        // The collection path and the per-item path are parsed separately. The item path is
        // applied relative to each element of the source collection.
        Apply(config => config.WithBridge(
            Names.Require(targetMember),
            Names.Parse(sourceCollectionPath),
            Names.Parse(itemPath)));
        return this;
    }

    /// <summary>
    /// Adds a request-time resolver for one target member.
    /// </summary>
    public MapBuilder<TSource, TTarget> Resolve<TMember>(
        Expression<Func<TTarget, TMember>> targetMember,
        Func<TSource, TMember> resolver)
    {
        // The resolver is stored as an object-taking delegate, so it throws InvalidCastException
        // if it is invoked with a source that is not a TSource.
        Apply(config => config.WithMember(
            Names.MemberName(targetMember),
            new MemberRule(null, source => resolver((TSource)source), null, null)));
        return this;
    }

    /// <summary>
    /// Applies a mapping condition to selected target members.
    /// </summary>
    public MapBuilder<TSource, TTarget> When(
        Expression<Func<TSource, bool>> condition,
        params Expression<Func<TTarget, object?>>[] targetMembers)
    {
        // Names are normalized once, and then each member gets its own update.
        var members = Names.Normalize(targetMembers.Select(Names.MemberName).ToArray());
        foreach (var member in members)
        {
            // The existing rule is copied with `with`, so its source, resolver and other fields
            // survive. Setting Condition clears Predicate, so the later of When and WhenRuntime
            // wins for a member. Each foreach iteration captures its own member variable.
            Apply(config => config.WithMember(
                member,
                config.GetMember(member) with { Condition = condition, Predicate = null }));
        }

        return this;
    }

    /// <summary>
    /// Applies a runtime condition to selected target members.
    /// </summary>
    public MapBuilder<TSource, TTarget> WhenRuntime(
        Func<TSource, bool> predicate,
        params Expression<Func<TTarget, object?>>[] targetMembers)
    {
        var members = Names.Normalize(targetMembers.Select(Names.MemberName).ToArray());
        foreach (var member in members)
        {
            // This mirrors When: it sets the runtime Predicate and clears any expression Condition
            // on the same member.
            Apply(config => config.WithMember(
                member,
                config.GetMember(member) with { Condition = null, Predicate = source => predicate((TSource)source) }));
        }

        return this;
    }

    /// <summary>
    /// Converts using an expression tree.
    /// </summary>
    public MapBuilder<TSource, TTarget> ConvertUsing(Expression<Func<TSource, TTarget>> converter)
    {
        // Only the expression slot is filled here; ConvertWith fills only the delegate slot.
        Apply(config => config.WithConverter(converter, null));
        return this;
    }

    /// <summary>
    /// Converts using a runtime delegate that skips nested mapping fallback.
    /// </summary>
    public MapBuilder<TSource, TTarget> ConvertWith(Func<TSource, TTarget> converter)
    {
        // The delegate is opaque, so no nested mapping is derived from it, unlike the expression
        // form in ConvertUsing.
        Apply(config => config.WithConverter(null, source => converter((TSource)source)));
        return this;
    }

    /// <summary>
    /// Constructs a target before member mapping.
    /// </summary>
    public MapBuilder<TSource, TTarget> ConstructWith(Func<TSource, TTarget> factory)
    {
        // The result is passed on unchecked; `!` only silences the nullable warning.
        Apply(config => config.WithFactory(source => factory((TSource)source)!));
        return this;
    }

    /// <summary>
    /// Adds a runtime action before member mapping.
    /// </summary>
    public MapBuilder<TSource, TTarget> BeforeMap(Action<TSource, TTarget> action)
    {
        Apply(config => config.WithBefore((source, target) => action((TSource)source, (TTarget)target)));
        return this;
    }

    /// <summary>
    /// Adds a runtime action after member mapping.
    /// </summary>
    public MapBuilder<TSource, TTarget> AfterMap(Action<TSource, TTarget> action)
    {
        Apply(config => config.WithAfter((source, target) => action((TSource)source, (TTarget)target)));
        return this;
    }

    /// <summary>
    /// Merges collection items by matching keys.
    /// </summary>
    public MapBuilder<TSource, TTarget> MergeBy<TTargetMember, TSourceItem, TTargetItem, TKey>(
        Expression<Func<TTarget, TTargetMember>> targetMember,
        Func<TSourceItem, TKey> sourceKey,
        Func<TTargetItem, TKey> targetKey,
        bool keepMissing = false)
        => MergeBy<TSourceItem, TTargetItem, TKey>(Names.MemberName(targetMember), sourceKey, targetKey, keepMissing);

    /// <summary>
    /// Merges source collection items by matching keys.
    /// </summary>
    public MapBuilder<TSource, TTarget> MergeBy<TSourceItem, TTargetItem, TKey>(
        Expression<Func<TSource, IEnumerable<TSourceItem>>> sourceMember,
        Expression<Func<TTarget, IEnumerable<TTargetItem>>> targetMember,
        Func<TSourceItem, TKey> sourceKey,
        Func<TTargetItem, TKey> targetKey,
        bool keepMissing = false)
    {
        var target = Names.MemberName(targetMember);
        var path = Names.Parse(Names.MemberPath(sourceMember));
        // The path and the collection rule are applied in one update, so the merged member always
        // has its source path set together with its key rule.
        Apply(config => config
            .WithPath(target, path)
            .WithCollection(target, NewCollectionRule(sourceKey, targetKey, keepMissing)));
        return this;
    }

    /// <summary>
    /// Merges collection items by matching keys.
    /// </summary>
    public MapBuilder<TSource, TTarget> MergeBy<TSourceItem, TTargetItem, TKey>(
        string targetMember,
        Func<TSourceItem, TKey> sourceKey,
        Func<TTargetItem, TKey> targetKey,
        bool keepMissing = false)
    {
        // This adds only the key rule. The member's source still comes from an existing path rule
        // or from convention mapping.
        Apply(config => config.WithCollection(Names.Require(targetMember), NewCollectionRule(sourceKey, targetKey, keepMissing)));
        return this;
    }

    /// <summary>
    /// Ignores target members.
    /// </summary>
    public MapBuilder<TSource, TTarget> Ignore(params string[] targetMembers)
    {
        var members = Names.Normalize(targetMembers);
        // After normalization an empty list leaves the configuration untouched instead of
        // recording an empty ignore set.
        if (members.Length > 0)
            Apply(config => config.WithIgnored(members));

        return this;
    }

    /// <summary>
    /// Ignores typed target members.
    /// </summary>
    public MapBuilder<TSource, TTarget> Ignore(params Expression<Func<TTarget, object?>>[] targetMembers)
        => Ignore(targetMembers.Select(Names.MemberName).ToArray());

    /// <summary>
    /// Limits mapping to the supplied target members.
    /// </summary>
    public MapBuilder<TSource, TTarget> Only(params string[] targetMembers)
    {
        var members = Names.Normalize(targetMembers);
        // An empty list is skipped, so calling Only with no names never restricts mapping to zero
        // members.
        if (members.Length > 0)
            Apply(config => config.WithIncluded(members));

        return this;
    }

    /// <summary>
    /// Limits mapping to typed target members.
    /// </summary>
    public MapBuilder<TSource, TTarget> Only(params Expression<Func<TTarget, object?>>[] targetMembers)
        => Only(targetMembers.Select(Names.MemberName).ToArray());

    /// <summary>
    /// Enables or disables convention mapping for this direction.
    /// </summary>
    public MapBuilder<TSource, TTarget> Convention(bool enabled = true)
    {
        Apply(config => config.WithConvention(enabled));
        return this;
    }

    /// <summary>
    /// Adds a nullable source object used as the root for later <see cref="Keep"/> calls.
    /// </summary>
    public MapBuilder<TSource, TTarget> Nested(string sourcePath)
    {
        var path = Names.Parse(sourcePath);
        // The parsed text is stored rather than the raw argument, so Keep uses the same form as
        // the nested rule registered below. A second Nested call redirects later Keep calls to the
        // new root.
        _nested = path.Text;
        Apply(config => config.WithNested(path));
        return this;
    }

    /// <summary>
    /// Adds a nullable source object used as the root for later <see cref="Keep"/> calls.
    /// </summary>
    public MapBuilder<TSource, TTarget> Nested<TMember>(Expression<Func<TSource, TMember>> sourcePath)
        => Nested(Names.MemberPath(sourcePath));

    /// <summary>
    /// Copies selected target members from the current nested source when it is non-null.
    /// </summary>
    public MapBuilder<TSource, TTarget> Keep(params string[] targetMembers)
    {
        var members = Names.Normalize(targetMembers);
        // With no preceding Nested, or after Clear, Keep does nothing.
        if (_nested != null && members.Length > 0)
            Apply(config => config.WithNestedKeep(_nested, members));

        return this;
    }

    /// <summary>
    /// Copies selected target members from the current nested source when it is non-null.
    /// </summary>
    public MapBuilder<TSource, TTarget> Keep(params Expression<Func<TTarget, object?>>[] targetMembers)
        => Keep(targetMembers.Select(Names.MemberName).ToArray());

    /// <summary>
    /// Clears this directional configuration.
    /// </summary>
    public MapBuilder<TSource, TTarget> Clear()
    {
        _clear();
        // The root is reset as well, so Keep after Clear needs a fresh Nested call.
        _nested = null;
        return this;
    }

    /// <summary>
    /// This adapts the typed key selectors to object-based delegates. Items of other types throw
    /// InvalidCastException, and `!` does not stop a null key.
    /// </summary>
    private static CollectionRule NewCollectionRule<TSourceItem, TTargetItem, TKey>(
        Func<TSourceItem, TKey> sourceKey,
        Func<TTargetItem, TKey> targetKey,
        bool keepMissing)
        => new(
            source => sourceKey((TSourceItem)source)!,
            target => targetKey((TTargetItem)target)!,
            keepMissing);

    /// <summary>
    /// Converts member-selector expressions to normalized names for the Expand overloads.
    /// </summary>
    private static string[] MemberNames<TMember>(IEnumerable<Expression<Func<TMember, object?>>> members)
        => Names.Normalize(members.Select(Names.MemberName).ToArray());

    private void Apply(Func<MapConfig, MapConfig> update) => _apply(update);
}
