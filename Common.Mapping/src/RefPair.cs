/*
 * Defines two value-type keys that compare objects by reference identity: RefPair pairs a target
 * with a source for recursion tracking, and MapKey pairs a source with a target type.
 */
using System.Runtime.CompilerServices;

namespace Common.Mapping;

/// <summary>
/// Immutable target-source key for the active recursion stack.
/// </summary>
internal readonly struct RefPair(object target, object source)
    : IEquatable<RefPair>
{
    private readonly object _target = target;

    private readonly object _source = source;

    /// <summary>
    /// Object == is reference equality, so two distinct objects that are Equals-equal still form
    /// different pairs.
    /// </summary>
    public bool Equals(RefPair other)
        => _target == other._target && _source == other._source;

    public override bool Equals(object? obj)
        => obj is RefPair other && Equals(other);

    /// <summary>
    /// RuntimeHelpers.GetHashCode ignores any GetHashCode override, keeping the hash consistent
    /// with the reference comparison in Equals.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(
            RuntimeHelpers.GetHashCode(_target),
            RuntimeHelpers.GetHashCode(_source));
}

/// <summary>
/// Cache key for one source object produced for a target type.
/// </summary>
internal readonly struct MapKey(object source, Type targetType)
    : IEquatable<MapKey>
{
    private readonly object _source = source;

    private readonly Type _targetType = targetType;

    /// <summary>
    /// Source is matched by reference and target type by Type equality, so one source mapped to two
    /// target types yields two keys.
    /// </summary>
    public bool Equals(MapKey other)
        => _source == other._source && _targetType == other._targetType;

    public override bool Equals(object? obj)
        => obj is MapKey other && Equals(other);

    public override int GetHashCode()
        => HashCode.Combine(RuntimeHelpers.GetHashCode(_source), _targetType);
}
