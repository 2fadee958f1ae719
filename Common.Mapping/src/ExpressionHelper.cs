/*
 * Caches and rewrites lambda expressions used as mapping rules. Invoke compiles a one-parameter
 * lambda into an object-in, object-out delegate, stored once per expression instance. Map rebinds
 * a lambda's parameters onto the delegate type of another expression type and caches the result
 * per target type. Replace swaps one parameter for any expression, and the projector uses it to
 * splice rule bodies into larger trees.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Common.Mapping;

internal static class ExpressionHelper
{
    /// <summary>
    /// Weak keys let an entry disappear once its lambda is no longer referenced, so the delegate is
    /// compiled at most once per live expression.
    /// </summary>
    private static readonly ConditionalWeakTable<LambdaExpression, Func<object, object?>> Invokers = new();
    /// <summary>
    /// Per source lambda, one rewritten lambda is kept for each target expression type.
    /// </summary>
    private static readonly ConditionalWeakTable<LambdaExpression, ConcurrentDictionary<Type, LambdaExpression>> Maps = new();

    public static object? Invoke(LambdaExpression expression, object source) =>
        Invokers.GetValue(expression, BuildInvoker).Invoke(source);

    public static LambdaExpression Map(LambdaExpression source, Type targetType) =>
        Maps.GetOrCreateValue(source).GetOrAdd(targetType, _ => BuildMap(source, targetType));

    public static Expression Replace(ParameterExpression from, Expression to, Expression body) =>
        new ReplaceVisitor(from, to).Visit(body)!;

    private static Func<object, object?> BuildInvoker(LambdaExpression expression)
    {
        if (expression.Parameters.Count != 1)
            throw new InvalidOperationException("Mapper rule expressions must contain exactly one parameter.");
        // The rule's typed parameter becomes a cast from an object parameter, and the body is
        // boxed to object. A rule that takes Order is then called as source =>
        // body((Order)source).
        var target = Expression.Parameter(typeof(object), "source");
        var body = Replace(expression.Parameters[0], Expression.Convert(target, expression.Parameters[0].Type), expression.Body);
        return Expression.Lambda<Func<object, object?>>(Expression.Convert(body, typeof(object)), target).Compile();
    }

    private static LambdaExpression BuildMap(LambdaExpression source, Type targetType)
    {
        // targetType must be generic with a delegate first type argument, such as
        // Expression<Func<A, B>>. The parameter types of that delegate's Invoke give the new
        // parameter types in order.
        var properType = targetType.GetGenericArguments()[0];
        var proper = properType.GetMethod("Invoke")!.GetParameters();
        if (proper.Length != source.Parameters.Count) throw new InvalidOperationException("Parameter count mismatch in expressions.");
        var map = new Dictionary<ParameterExpression, ParameterExpression>();
        var parameters = new ParameterExpression[proper.Length];
        for (var index = 0; index < proper.Length; index++)
        {
            parameters[index] = Expression.Parameter(proper[index].ParameterType, source.Parameters[index].Name);
            map[source.Parameters[index]] = parameters[index];
        }
        var body = new ParameterVisitor(map).Visit(source.Body)!;
        return Expression.Lambda(properType, body, parameters);
    }

    private sealed class ReplaceVisitor(ParameterExpression from, Expression to) : ExpressionVisitor
    {
        protected override Expression VisitParameter(ParameterExpression node) => ReferenceEquals(node, from) ? to : node;
    }

    private sealed class ParameterVisitor(Dictionary<ParameterExpression, ParameterExpression> map) : ExpressionVisitor
    {
        protected override Expression VisitParameter(ParameterExpression node) =>
            map.TryGetValue(node, out var replacement) ? replacement : base.VisitParameter(node);

        protected override Expression VisitMember(MemberExpression node)
        {
            var expression = Visit(node.Expression);
            if (ReferenceEquals(expression, node.Expression)) return base.VisitMember(node);
            // The rebound owner has a different type, so the member is looked up again by name
            // among public instance members, ignoring case. The first match wins, and a missing
            // member throws.
            var member = expression?.Type.GetMember(node.Member.Name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase).FirstOrDefault()
                ?? throw new InvalidOperationException($"Member '{node.Member.Name}' not found on type '{expression?.Type.Name}'.");
            return Expression.MakeMemberAccess(expression, member);
        }
    }
}
