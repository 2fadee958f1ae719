/*
 * Turns serialized filter and sort rules into LINQ expression trees over T and applies them to an
 * IQueryable. A list of Where rules is folded left to right into one boolean body. Each rule
 * becomes a comparison, string call, membership test or range test on a property path rooted at
 * the shared Parameter, and the body is wrapped in a lambda over that same parameter. Sort rules
 * become object-returning key selectors paired by position with their directions, applied with
 * OrderBy and then ThenBy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Common.Service.Pager.Models;
using Common.NETCore.Extensions;
using Common.NETCore;

namespace Common.Service.Pager.Helper;

/// <summary>
///     根据条件生成LINQ表达式
/// </summary>
/// <typeparam name="T"></typeparam>
public static class ExpressionHelper<T>
{
    /// <summary>
    /// Static fields of a generic class exist once per T, so this cache, the Parameter and the
    /// method handles are separate for each entity type. Initializers run in declaration order,
    /// which is why Entity is set before Parameter reads it. The cache maps a property type to
    /// Enumerable.Contains closed over that type.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, MethodInfo> EnumerableContainsMethodCache = new();
    private static readonly MethodInfo EnumerableContainsMethod = ResolveEnumerableContainsMethod();

    /// <summary>
    /// If one of these lookups returns null, the throw happens during type initialization, so every
    /// later use of the class fails with a TypeInitializationException.
    /// </summary>
    private static readonly MethodInfo StringContainsMethod =
        typeof(string).GetMethod("Contains", [typeof(string)]) ??
        throw new NullReferenceException(nameof(StringContainsMethod));

    private static readonly MethodInfo StringStartsWithMethod =
        typeof(string).GetMethod("StartsWith", [typeof(string)]) ??
        throw new NullReferenceException(nameof(StringStartsWithMethod));

    private static readonly MethodInfo StringEndsWithMethod =
        typeof(string).GetMethod("EndsWith", [typeof(string)]) ??
        throw new NullReferenceException(nameof(StringEndsWithMethod));

    /// <summary>
    ///     实体类型
    /// </summary>
    public static Type Entity { get; } = typeof(T);


    /// <summary>
    ///     Lambda表达式参数
    /// </summary>
    public static ParameterExpression Parameter { get; } = Expression.Parameter(Entity);


    /// <summary>
    ///     筛选(IQueryable扩展)
    /// </summary>
    /// <param name="query"></param>
    /// <param name="wheres"></param>
    /// <returns></returns>
    public static IQueryable<T> ParserWheres(IQueryable<T> query, Expression<Func<T, bool>> wheres)
    {
        return query.Where(wheres);
    }

    /// <summary>
    ///     筛选条件表达式
    /// </summary>
    /// <param name="wheres"></param>
    /// <returns></returns>
    public static Expression<Func<T, bool>> ParserWheres(IEnumerable<Where> wheres)
    {
        // LINQ 表达式演示：(X > 1 and y < 2)
        // 最外层表达式：x => body
        // body表达式：返回boolean类型即可。

        var body = ParseWhereLogic(wheres);
        // Every property access in the body is rooted at this same static Parameter instance,
        // which is what lets the lambda bind; a body built on another ParameterExpression of type
        // T would not.
        return Expression.Lambda<Func<T, bool>>(body, Parameter);
    }


    /// <summary>
    ///     解析查询条件的连接折叠和运算符 WhereLogic.AndAlso 或者 WhereLogic.OrElse
    /// </summary>
    /// <param name="wheres"></param>
    /// <returns></returns>
    public static Expression ParseWhereLogic(IEnumerable<Where> wheres)
    {
        // LINQ 表达式演示：(X > 1 and y < 2)
        //        (X > 1 and y < 2)
        //        &&
        //       /       \
        //  X > 1        y < 2

        Expression? innerBody = null;

        // Rules fold strictly left to right with no precedence, and the first rule's Logic is
        // never read. Example: [A, B with And, C with Or] yields (A && B) || C, not A && (B || C).
        foreach (var item in wheres)
        {
            var expression = ParseWhereOperator(item);

            if (innerBody is null)
            {
                innerBody = expression;
            }
            else
            {
                // A Logic value other than And or Or keeps the accumulated body, so that rule's
                // expression is still built (and can still throw) but does not affect the result.
                innerBody = item.Logic switch
                {
                    WhereLogic.And => Expression.AndAlso(innerBody, expression),
                    WhereLogic.Or => Expression.OrElse(innerBody, expression),
                    _ => innerBody
                };
            }
        }

        // With no rules the body is the constant true, so the lambda keeps every row.
        return innerBody ?? Expression.Constant(true, typeof(bool));
    }


    /// <summary>
    ///     解析 Linq表达式的运算符
    /// </summary>
    /// <param name="where"></param>
    /// <returns></returns>
    public static Expression ParseWhereOperator(Where where)
    {
        // LINQ 表达式演示：(X > 1 and y < 2)
        // X > 1 的成立逻辑
        //            X > 1
        //            |
        //      left     right
        //        |        |
        //  属性(x => x.X)   常量表达式:1

        if (where.Operator == WhereOperator.In)
            return ParseWhereOperatorIn(where);

        if (where.Operator == WhereOperator.NotIn)
            return ParseWhereOperatorNotIn(where);

        if (where.Operator == WhereOperator.Between)
            return ParseWhereOperatorBetween(where);

        // left
        var propertyExpression = GetPropertyExpression(where.Field);

        // right
        Expression valueExpression = Expression.Constant(where.Value.ConvertTo(propertyExpression.Type));
        // The constant's static type is the runtime type of the converted value, or object when it
        // is null. This cast gives it exactly the property's type, which Expression.Equal and the
        // comparison factories require; for example, an int constant is lifted to int? for an int?
        // property.
        valueExpression = Expression.Convert(valueExpression, propertyExpression.Type);

        switch (where.Operator)
        {
            case WhereOperator.Equal:
                return Expression.Equal(propertyExpression, valueExpression);

            case WhereOperator.NotEqual:
                return Expression.NotEqual(propertyExpression, valueExpression);

            case WhereOperator.Greater:
                // The ordering factories throw when the property type defines no such operator, as
                // with string or bool.
                return Expression.GreaterThan(propertyExpression, valueExpression);

            case WhereOperator.GreaterEqual:
                return Expression.GreaterThanOrEqual(propertyExpression, valueExpression);

            case WhereOperator.Less:
                return Expression.LessThan(propertyExpression, valueExpression);

            case WhereOperator.LessEqual:
                return Expression.LessThanOrEqual(propertyExpression, valueExpression);

            case WhereOperator.Contains:
            case WhereOperator.StartsWith:
            case WhereOperator.EndsWith:
                // These three operators are accepted only on string properties; any other property
                // type throws NotSupportedException before a call is built.
                EnsureStringMember(propertyExpression, where.Operator);

                var stringMethod = where.Operator switch
                {
                    WhereOperator.Contains => StringContainsMethod,
                    WhereOperator.StartsWith => StringStartsWithMethod,
                    _ => StringEndsWithMethod
                };

                // AndAlso guards the call with the null test, so the method is never invoked on a
                // null value; evaluated in memory, a null property then gives false instead of a
                // NullReferenceException.
                return Expression.AndAlso(
                    Expression.NotEqual(
                        propertyExpression,
                        Expression.Constant(null, typeof(string))),
                    Expression.Call(propertyExpression, stringMethod, valueExpression));

            default:
                throw new NotSupportedException($"不支持此操作：{where.Operator}");
        }
    }


    /// <summary>
    /// Builds Enumerable.Contains(typedArray, property). Example: Value "1, 2,,3" on an int
    /// property splits into three entries, each converted to int and stored in an int[3].
    /// </summary>
    public static Expression ParseWhereOperatorIn(Where where)
    {
        var propertyExpression = GetPropertyExpression(where.Field);
        var values = SplitValues(where.Value);
        // An empty list, such as a Value of only commas and spaces, matches nothing.
        if (values.Length == 0)
            return Expression.Constant(false, typeof(bool));

        // The array has the property's type as its element type, not object, so the constant
        // matches the parameter of Contains<TProperty>; SetValue throws if a converted value does
        // not fit that type.
        var typedArr = Array.CreateInstance(propertyExpression.Type, values.Length);
        for (var i = 0; i < values.Length; i++)
        {
            typedArr.SetValue(values[i].ConvertTo(propertyExpression.Type), i);
        }

        return Expression.Call(
            GetEnumerableContainsMethod(propertyExpression.Type),
            Expression.Constant(typedArr),
            propertyExpression);
    }


    public static Expression ParseWhereOperatorNotIn(Where where)
    {
        // Because this negates the In test, an empty list gives Not(false) and keeps every row.
        return Expression.Not(ParseWhereOperatorIn(where));
    }


    /// <summary>
    /// Example: Value "10, 20" gives x.Prop &gt;= 10 &amp;&amp; x.Prop &lt;= 20, so both bounds are
    /// inclusive; any count of non-empty parts other than two throws.
    /// </summary>
    public static Expression ParseWhereOperatorBetween(Where where)
    {
        var propertyExpression = GetPropertyExpression(where.Field);
        var parts = SplitValues(where.Value);
        if (parts.Length != 2)
            throw new ArgumentException("Between 参数错误", nameof(where));

        Expression lowerValueExpression = Expression.Constant(parts[0].ConvertTo(propertyExpression.Type));
        lowerValueExpression = Expression.Convert(lowerValueExpression, propertyExpression.Type);
        var lowerExpression = Expression.GreaterThanOrEqual(propertyExpression, lowerValueExpression);


        Expression upperValueExpression = Expression.Constant(parts[1].ConvertTo(propertyExpression.Type));
        upperValueExpression = Expression.Convert(upperValueExpression, propertyExpression.Type);
        var upperExpression = Expression.LessThanOrEqual(propertyExpression, upperValueExpression);

        return Expression.AndAlso(lowerExpression, upperExpression);
    }

    /// <summary>
    ///     解析排序条件
    /// </summary>
    /// <param name="query"></param>
    /// <param name="orderFields"></param>
    /// <param name="orderSequences"></param>
    /// <returns></returns>
    public static IQueryable<T> ParserOrders
    (
        IQueryable<T> query,
        IEnumerable<Expression<Func<T, object>>> orderFields,
        IEnumerable<OrderSequence> orderSequences
    )
    {
        // Both inputs are materialized once because they may be lazy Select results from
        // ParserOrderField and ParserOrderSequence.
        var fields = orderFields.ToList();
        if (fields.Count == 0)
            return query;

        var sequences = orderSequences.ToList();
        // Fields and directions are paired by index, so a count mismatch returns the query without
        // any ordering.
        if (fields.Count != sequences.Count)
            return query;

        // 第一个排序条件
        IOrderedQueryable<T> orderedQuery = sequences[0] == OrderSequence.ASC
            ? query.OrderBy(fields[0])
            : query.OrderByDescending(fields[0]);

        // 第二个以后的排序条件都是后续添加排序条件
        for (var i = 1; i < fields.Count; i++)
        {
            var orderField = fields[i];
            // Each later key only breaks ties left by the earlier ones, so list order is priority
            // order.
            orderedQuery = sequences[i] == OrderSequence.ASC
                ? orderedQuery.ThenBy(orderField)
                : orderedQuery.ThenByDescending(orderField);
        }

        return orderedQuery;
    }

    /// <summary>
    ///     排序字段
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    public static Expression<Func<T, object>> ParserOrderField(Order order)
    {
        // left
        var propertyExpression = GetPropertyExpression(order.Field);

        // Convert to object boxes value-type properties so that a property of any type fits
        // Func<T, object>.
        return Expression.Lambda<Func<T, object>>(Expression.Convert(propertyExpression, typeof(object)), Parameter);
    }

    private static Expression GetPropertyExpression(string field)
    {
        // Example: "Customer.Name" becomes Parameter.Customer.Name. Empty segments from doubled or
        // edge dots are dropped, so "a..b" reads a.b. Expression.Property throws ArgumentException
        // when a segment names no property on the current type.
        string[] segments = field.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
            throw new ArgumentException("Field 不能为空", nameof(field));

        MemberExpression expression = Expression.Property(Parameter, segments[0]);
        for (var i = 1; i < segments.Length; i++)
        {
            expression = Expression.Property(expression, segments[i]);
        }

        return expression;
    }

    /// <summary>
    ///     排序表达式
    /// </summary>
    /// <param name="orders"></param>
    /// <returns></returns>
    public static IEnumerable<Expression<Func<T, object>>> ParserOrderField(IEnumerable<Order> orders)
    {
        return orders.Select(ParserOrderField);
    }

    public static IEnumerable<OrderSequence> ParserOrderSequence(IEnumerable<Order> orders)
    {
        return orders.Select(e => e.Sequence);
    }

    private static string[] SplitValues(string value)
    {
        // Splits on commas, trims each entry and drops empty ones: " a , ,b" gives ["a", "b"].
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static void EnsureStringMember(Expression key, WhereOperator @operator)
    {
        if (key.Type != typeof(string))
            throw new NotSupportedException($"操作 '{@operator}' 仅支持字符串参数");
    }

    private static MethodInfo GetEnumerableContainsMethod(Type elementType)
    {
        // Under concurrent first use GetOrAdd may run the factory more than once, but every run
        // yields an equivalent closed method, so whichever one is stored works.
        return EnumerableContainsMethodCache.GetOrAdd(
            elementType,
            type => EnumerableContainsMethod.MakeGenericMethod(type));
    }

    private static MethodInfo ResolveEnumerableContainsMethod()
    {
        // Takes the first public static generic Contains with two parameters. This is
        // Contains<TSource>(IEnumerable<TSource>, TSource), and it skips the overload that adds an
        // IEqualityComparer.
        foreach (var method in typeof(Enumerable).GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            if (!method.IsGenericMethodDefinition)
                continue;

            if (!string.Equals(method.Name, nameof(Enumerable.Contains), StringComparison.Ordinal))
                continue;

            if (method.GetParameters().Length != 2)
                continue;

            return method;
        }

        throw new InvalidOperationException("未找到 Enumerable.Contains 方法");
    }
}
