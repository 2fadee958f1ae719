using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.NETCore;
using Common.Service.Pager.Models;

namespace Common.Service.Pager.Helper;

public static class SqlHelper
{
    public static string ParserWheres(string query, IEnumerable<Where> wheres)
    {
        var enumerable = wheres as IReadOnlyCollection<Where> ?? wheres.ToArray();

        if (enumerable.Count == 0)
            // 为空不进行筛选
            return query;

        return "SELECT * FROM (" + query + ") " + ParserWheres(enumerable);
    }

    public static string ParserWheres(IEnumerable<Where> wheres)
    {
        var conditions = ParseWhereLogic(wheres);

        return "WHERE " + conditions;
    }

    /// <summary>
    ///     Sql表达式的连接逻辑 AndAlso 或者 OrElse
    /// </summary>
    /// <param name="wheres"></param>
    /// <returns></returns>
    public static string ParseWhereLogic(IEnumerable<Where> wheres)
    {
        var whereBuilder = new StringBuilder();

        foreach (var item in wheres)
        {
            var whereOperator = ParseWhereOperator(item);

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
    /// <returns></returns>
    public static string ParseWhereOperator(Where where)
    {
        Guard.NotNull(where.Field, "where.Field");
        Guard.NotNull(where.Value, "where.Value");

        var whereOperator = where.Operator;
        switch (whereOperator)
        {
            case WhereOperator.Equal:
                return where.Field + " = " + where.Value;

            case WhereOperator.NotEqual:
                return where.Field + " != " + where.Value;

            case WhereOperator.Greater:
                return where.Field + " > " + where.Value;

            case WhereOperator.GreaterEqual:
                return where.Field + " >= " + where.Value;

            case WhereOperator.Less:
                return where.Field + " < " + where.Value;

            case WhereOperator.LessEqual:
                return where.Field + " <= " + where.Value;

            case WhereOperator.Contains:
                return where.Field + " LIKE '%" + EscapeLikeValue(where.Value) + "%'";

            case WhereOperator.StartsWith:
                return where.Field + " LIKE '" + EscapeLikeValue(where.Value) + "%'";

            case WhereOperator.EndsWith:
                return where.Field + " LIKE '%" + EscapeLikeValue(where.Value) + "'";

            case WhereOperator.In:
                var inValues = SplitValues(where.Value);
                if (inValues.Length == 0)
                    return "1=0";

                return where.Field + " IN (" + string.Join(", ", inValues) + ")";

            case WhereOperator.NotIn:
                var notInValues = SplitValues(where.Value);
                if (notInValues.Length == 0)
                    return "1=1";

                return where.Field + " NOT IN (" + string.Join(", ", notInValues) + ")";

            case WhereOperator.Between:
                var parts = SplitValues(where.Value);
                if (parts.Length != 2)
                    throw new ArgumentException("Between 参数错误", nameof(where));

                return $"{where.Field} BETWEEN {parts[0]} AND {parts[1]}";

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

        return "SELECT * FROM (" + query + ") " + ParserOrders(enumerable);
    }


    public static string ParserOrders(IEnumerable<Order> orders)
    {
        var orderBy = string.Join(',', orders.Select(ParserOrder));

        return "ORDER BY " + orderBy;
    }

    public static string ParserOrder(Order order)
    {
        var orderSequence = order.Sequence;

        switch (orderSequence)
        {
            case OrderSequence.ASC:
                return $"{order.Field} ASC";

            case OrderSequence.DESC:
                return $"{order.Field} DESC";

            default:
                throw new NotSupportedException($"不支持此操作：{order.Sequence}");
        }
    }

    private static string[] SplitValues(string value)
    {
        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string EscapeLikeValue(string value)
    {
        return value.Replace("'", "''");
    }
}
