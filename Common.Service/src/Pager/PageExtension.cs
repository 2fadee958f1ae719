/*
 * Runs paged queries. A serializable Page is turned into a PageExpression of filter lambda, sort
 * keys and directions through ExpressionHelper. GetPage applies the filter and then the ordering.
 * ToPage or ToPageAsync counts the matching rows and then fetches one slice with Skip and Take
 * into a Page<T>. Page numbers and sizes below 1 fall back to 1 and 10. The Map methods carry a
 * page or its expressions over to another element type and copy the paging numbers unchanged.
 */
using Common.Mapping;
using Common.Service.Pager.Helper;
using Common.Service.Pager.Models;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Common.Service.Pager;

public static class PageExtension
{
    private const int DefaultPageNumber = 1;
    private const int DefaultPageSize = 10;

    public static IPage<T1> MapPageList<T1, T2>(this IPage<T2> page)
    {
        return new Page<T1>
        {
            Data = page.Data.Map<IReadOnlyList<T1>>()!,
            PageNumber = page.PageNumber,
            PageSize = page.PageSize,
            TotalCount = page.TotalCount
        };
    }

    public static PageExpression<T1> MapPageExpression<T1, T2>(this PageExpression<T2> page)
    {
        return new PageExpression<T1>
        {
            Search = page.Search,
            Where = page.Where.Map<Expression<Func<T1, bool>>>()!,
            OrderFields = page.OrderFields.Map<IReadOnlyList<Expression<Func<T1, object>>>>()!,
            OrderSequences = page.OrderSequences,
            Number = page.Number,
            Size = page.Size,
            Count = page.Count
        };
    }


    public static PageExpression<T> GetPageExpression<T>(this Page page)
    {
        return new PageExpression<T>
        {
            Search = page.Search,
            Where = ExpressionHelper<T>.ParserWheres(page.Where),
            OrderFields = ExpressionHelper<T>.ParserOrderField(page.Order),
            OrderSequences = ExpressionHelper<T>.ParserOrderSequence(page.Order),
            Number = page.Number,
            Size = page.Size,
            Count = page.Count
        };
    }


    public static IQueryable<T> GetWhere<T>(this IQueryable<T> source, Expression<Func<T, bool>> where)
    {
        return ExpressionHelper<T>.ParserWheres(source, where);
    }

    public static IQueryable<T> GetOrder<T>
    (
        this IQueryable<T> source,
        IEnumerable<Expression<Func<T, object>>> orderFields,
        IEnumerable<OrderSequence> orderSequences
    )
    {
        return ExpressionHelper<T>.ParserOrders(source, orderFields, orderSequences);
    }


    public static IQueryable<T> GetPage<T>(this IQueryable<T> source, PageExpression<T> page)
    {
        // Filtering comes before ordering, so the sorted query is the one that Skip and Take later
        // slice; with no sort rules the slice follows the provider's order.
        return source
                .GetWhere(page.Where)
                .GetOrder(page.OrderFields, page.OrderSequences);
    }

    public static IQueryable<T> GetPage<T>(this IQueryable<T> source, Page page)
    {
        return source.GetPage(page.GetPageExpression<T>());
    }


    public static IPage<T> ToPage<T>(this IQueryable<T> source, PageExpression<T> page)
    {
        return source.GetPage(page).ToPage(page.Number, page.Size);
    }

    public static IPage<T> ToPage<T>(this IQueryable<T> source, Page page)
    {
        return source.GetPage(page).ToPage(page.Number, page.Size);
    }

    public static Task<IPage<T>> ToPageAsync<T>(this IQueryable<T> source, PageExpression<T> page)
    {
        // These overloads pass default for the token, so the query cannot be cancelled through
        // them.
        return source.GetPage(page).ToPageAsync(page.Number, page.Size, default);
    }

    public static Task<IPage<T>> ToPageAsync<T>(this IQueryable<T> source, Page page)
    {
        return source.GetPage(page).ToPageAsync(page.Number, page.Size, default);
    }

    public static IPage<T> ToPage<T>(this IQueryable<T> source, int pageNumber, int pageSize)
    {
        NormalizePaging(ref pageNumber, ref pageSize);

        // The total is counted over the filtered query before slicing, so TotalCount and PageCount
        // cover all matches, not only this page.
        int totalCount = source.Count();

        if (totalCount == 0)
            return new Page<T>
            {
                PageNumber = pageNumber,
                PageSize = pageSize,
                TotalCount = 0
            };

        // Computed in long so that page number times size cannot overflow int. Example: page 3
        // with size 10 skips 20; with 15 matches that is past the end, so an empty page with
        // TotalCount 15 is returned without a second query.
        long skipCount = (long)(pageNumber - 1) * pageSize;
        if (skipCount >= totalCount)
            return CreatePage<T>(pageNumber, pageSize, totalCount, []);

        // The cast to int cannot overflow because skipCount is below totalCount, which is an int.
        var dataPage = source
            .Skip((int)skipCount)
            .Take(pageSize)
            .ToArray();

        return CreatePage(pageNumber, pageSize, totalCount, dataPage);
    }

    public static async Task<IPage<T>> ToPageAsync<T>
    (
        this IQueryable<T> source,
        int pageNumber,
        int pageSize,
        CancellationToken cancellationToken = default
    )
    {
        NormalizePaging(ref pageNumber, ref pageSize);

        // CountAsync and ToArrayAsync are EF Core operations and need a query provider that
        // supports them.
        int totalCount = await source.CountAsync(cancellationToken).ConfigureAwait(false);

        if (totalCount == 0)
            return new Page<T>
            {
                PageNumber = pageNumber,
                PageSize = pageSize,
                TotalCount = 0
            };

        long skipCount = (long)(pageNumber - 1) * pageSize;
        if (skipCount >= totalCount)
            return CreatePage<T>(pageNumber, pageSize, totalCount, []);

        var dataPage = await source
            .Skip((int)skipCount)
            .Take(pageSize)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        return CreatePage(pageNumber, pageSize, totalCount, dataPage);
    }

    private static void NormalizePaging(ref int pageNumber, ref int pageSize)
    {
        // Values below 1 are replaced before counting, so the returned page reports the numbers
        // that were actually used.
        if (pageNumber <= 0)
            pageNumber = DefaultPageNumber;

        if (pageSize <= 0)
            pageSize = DefaultPageSize;
    }

    private static Page<T> CreatePage<T>
    (
        int pageNumber,
        int pageSize,
        int totalCount,
        IReadOnlyList<T> items
    )
    {
        return new Page<T>
        {
            PageNumber = pageNumber,
            PageSize = pageSize,
            TotalCount = totalCount,
            Data = items
        };
    }
}
