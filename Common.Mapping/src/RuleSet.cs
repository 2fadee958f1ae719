using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Common.Mapping;

/// <summary>
/// Member rule: the member expression, the resolver that reads the value from
/// the source, and an optional condition or predicate that decides whether
/// the member is mapped for a given source.
/// </summary>
internal sealed record MemberRule(
    LambdaExpression Expression,
    Func<object, object?> Resolver,
    LambdaExpression? Condition = null,
    Func<object, bool>? Predicate = null)
{
    /// <summary>
    /// Decides per source object whether this member is mapped.
    /// </summary>
    public bool CanMap(object source)
    {
        // Predicate wins over Condition: when both are set, Condition is never evaluated, so a
        // member is mapped purely on the delegate's answer.
        if (Predicate is not null)
            return Predicate(source);

        if (Condition is not null)
        {
            // The condition lambda is invoked dynamically, so a result that is null or not a bool
            // counts as false and the member is skipped.
            var result = ExpressionHelper.Invoke(Condition, source);
            return result is bool b && b;
        }

        // With neither a predicate nor a condition, the member is always mapped.
        return true;
    }
}

/// <summary>
/// Expand rule: a set of member names admitted under the given source path.
/// </summary>
internal sealed record ExpandRule(
    SourcePath Path,
    IReadOnlySet<string> Members);

/// <summary>
/// Nested-source filter: the target member names kept for the scope at
/// <see cref="Path"/>.
/// </summary>
internal sealed record NestedSource(
    SourcePath Path,
    IReadOnlySet<string> KeepTargets);

/// <summary>
/// Bridge rule: pairs a wrapper source path with the path of its inner item.
/// </summary>
internal sealed record BridgeRule(
    SourcePath Source,
    SourcePath Item);

/// <summary>
/// Collection-match rule: key selectors used to pair elements of a target
/// collection with the elements of the matching source collection, and
/// whether unmatched elements are kept.
/// </summary>
internal sealed record CollectionRule(
    Func<object, object?> SourceKey,
    Func<object, object?>? TargetKey,
    bool KeepMissing);
