/*
 * Builds SQL text that filters or sorts an existing query string by wrapping it as a derived table
 * aliased t and appending WHERE or ORDER BY. Field names are checked against FieldRegex and
 * written into the SQL as given. Every value is appended to the caller's parameters list and
 * written as a {n} placeholder, so the text and that list must go to the same raw-SQL call.
 * Conditions are joined left to right with AND or OR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Common.NETCore;
using Common.Service.Pager.Models;

namespace Common.Service.Pager.Helper;

public static class SqlHelper
{
    /// <summary>
    ///     字段名：标识符，可用 . 连接，可带 "" 或 [] 引号
    /// </summary>
    private static readonly Regex FieldRegex = new(@"^(\w+|""[^""]+""|\[[^\]]+\])(\.(\w+|""[^""]+""|\[[^\]]+\]))*$");

    /// <summary>
    ///     值写作 {0}、{1} 等占位符，按序加入 parameters，与 FromSqlRaw / SqlQueryRaw 的参数一致
    /// </summary>
    public static string ParserWheres(string query, IEnumerable<Where> wheres, IList<object> parameters)
    {
        // Materializes only when the input is not already a collection, so a lazy sequence is not
        // enumerated twice.
        var enumerable = wheres as IReadOnlyCollection<Where> ?? wheres.ToArray();

        if (enumerable.Count == 0)
            // 为空不进行筛选
            return query;

        // Example: "SELECT * FROM Users" with one Equal rule on Name becomes "SELECT * FROM
        // (SELECT * FROM Users) AS t WHERE Name = {0}" when parameters started empty.
        return "SELECT * FROM (" + query + ") AS t " + ParserWheres(enumerable, parameters);
    }

    public static string ParserWheres(IEnumerable<Where> wheres, IList<object> parameters)
    {
        var conditions = ParseWhereLogic(wheres, parameters);

        // Unlike the overload above, an empty list still yields "WHERE 1=1".
        return "WHERE " + conditions;
    }

    /// <summary>
    ///     Sql表达式的连接逻辑 AndAlso 或者 OrElse
    /// </summary>
    /// <param name="wheres"></param>
    /// <param name="parameters">条件的值</param>
    /// <returns></returns>
    public static string ParseWhereLogic(IEnumerable<Where> wheres, IList<object> parameters)
    {
        var whereBuilder = new StringBuilder();

        foreach (var item in wheres)
        {
            var whereOperator = ParseWhereOperator(item, parameters);

            // The first condition's Logic is ignored. After it, any Logic other than And emits OR.
            // Example: [a, b And, c Or] gives "a AND b OR c", which SQL groups as (a AND b) OR c.
            if (whereBuilder.Length == 0)
            {
                whereBuilder.Append(whereOperator);
            }
            else
            {
                // 拼接
                whereBuilder.Append(item.Logic == WhereLogic.And ? " AND " : " OR ");

                // 条件
                whereBuilder.Append(whereOperator);
            }
        }

        return whereBuilder.Length > 0 ? whereBuilder.ToString() : "1=1";
    }

    /// <summary>
    ///     解析为 Sql 运算符
    /// </summary>
    /// <param name="where"></param>
    /// <param name="parameters">条件的值</param>
    /// <returns></returns>
    public static string ParseWhereOperator(Where where, IList<object> parameters)
    {
        Guard.NotNull(where.Field, "where.Field");
        Guard.NotNull(where.Value, "where.Value");

        // The field is validated before any value is added, so a rejected field leaves parameters
        // unchanged.
        var field = ParseField(where.Field);

        var whereOperator = where.Operator;
        switch (whereOperator)
        {
            case WhereOperator.Equal:
                return field + " = " + Parameter(parameters, where.Value);

            case WhereOperator.NotEqual:
                return field + " != " + Parameter(parameters, where.Value);

            case WhereOperator.Greater:
                return field + " > " + Parameter(parameters, where.Value);

            case WhereOperator.GreaterEqual:
                return field + " >= " + Parameter(parameters, where.Value);

            case WhereOperator.Less:
                return field + " < " + Parameter(parameters, where.Value);

            case WhereOperator.LessEqual:
                return field + " <= " + Parameter(parameters, where.Value);

            case WhereOperator.Contains:
                // The wildcards are placed inside the parameter value, not the SQL text, so "ab"
                // is sent as "%ab%".
                return field + " LIKE " + Parameter(parameters, "%" + where.Value + "%");

            case WhereOperator.StartsWith:
                return field + " LIKE " + Parameter(parameters, where.Value + "%");

            case WhereOperator.EndsWith:
                return field + " LIKE " + Parameter(parameters, "%" + where.Value);

            case WhereOperator.In:
                var inValues = SplitValues(where.Value);
                // An empty list gives 1=0 (no rows) for IN and 1=1 (all rows) for NOT IN, the same
                // outcomes as the expression builder.
                if (inValues.Length == 0)
                    return "1=0";

                // Each value gets its own placeholder: "a, b" with two parameters already in the
                // list gives "IN ({2}, {3})".
                return field + " IN (" + string.Join(", ", inValues.Select(value => Parameter(parameters, value))) + ")";

            case WhereOperator.NotIn:
                var notInValues = SplitValues(where.Value);
                if (notInValues.Length == 0)
                    return "1=1";

                return field + " NOT IN (" + string.Join(", ", notInValues.Select(value => Parameter(parameters, value))) + ")";

            case WhereOperator.Between:
                var parts = SplitValues(where.Value);
                if (parts.Length != 2)
                    throw new ArgumentException("Between 参数错误", nameof(where));

                // Example: "1,5" gives "field BETWEEN {n} AND {n+1}", which is inclusive at both
                // ends.
                return $"{field} BETWEEN {Parameter(parameters, parts[0])} AND {Parameter(parameters, parts[1])}";

            default:
                throw new NotSupportedException($"不支持此操作：{where.Operator}");
        }
    }


    /// <summary>
    ///     解析排序条件
    /// </summary>
    /// <param name="query"></param>
    /// <param name="orders"></param>
    /// <returns></returns>
    public static string ParserOrders(string query, IEnumerable<Order> orders)
    {
        var enumerable = orders as IReadOnlyCollection<Order> ?? orders.ToArray();

        if (enumerable.Count == 0)
            // 为空不进行排序
            return query;

        return "SELECT * FROM (" + query + ") AS t " + ParserOrders(enumerable);
    }


    public static string ParserOrders(IEnumerable<Order> orders)
    {
        // Keys are joined with a bare comma, as in "Name ASC,Id DESC".
        var orderBy = string.Join(',', orders.Select(ParserOrder));

        return "ORDER BY " + orderBy;
    }

    public static string ParserOrder(Order order)
    {
        var orderSequence = order.Sequence;

        switch (orderSequence)
        {
            case OrderSequence.ASC:
                return $"{ParseField(order.Field)} ASC";

            case OrderSequence.DESC:
                return $"{ParseField(order.Field)} DESC";

            default:
                throw new NotSupportedException($"不支持此操作：{order.Sequence}");
        }
    }

    private static string[] SplitValues(string value)
    {
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string ParseField(string field)
    {
        // Only identifiers and "quoted" or [bracketed] names, optionally joined by dots, pass. The
        // accepted text is then written into the SQL unchanged.
        if (!FieldRegex.IsMatch(field))
            throw new ArgumentException($"字段名错误：{field}", nameof(field));

        return field;
    }

    private static string Parameter(IList<object> parameters, string value)
    {
        parameters.Add(value);

        // Adding first and then using Count - 1 makes the placeholder the index of the value just
        // added, so placeholders match list positions even when the list arrives non-empty.
        return "{" + (parameters.Count - 1) + "}";
    }
}
