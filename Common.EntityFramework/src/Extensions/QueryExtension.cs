using System.Linq.Expressions;
using Common.NETCore.Models;
using Microsoft.EntityFrameworkCore;

namespace Common.EntityFramework.Extensions;

/// <summary>
/// Query extensions
/// </summary>
public static class QueryExtension
{
	/// <summary>
	/// One page of the query; page number and size below 1 count as 1
	/// </summary>
	public static IPagedListResult<T> ToPaged<T>(this IQueryable<T> source, int pageNumber, int pageSize)
	{
		(pageNumber, pageSize) = (Math.Max(pageNumber, 1), Math.Max(pageSize, 1));
		var totalCount = source.Count();
		var items = source.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList();
		return new PagedListResult<T>(pageNumber, pageSize, totalCount, items);
	}

	/// <summary>
	/// One page of the query; page number and size below 1 count as 1
	/// </summary>
	public static async Task<IPagedListResult<T>> ToPagedAsync<T>(this IQueryable<T> source, int pageNumber, int pageSize, CancellationToken cancellationToken = default)
	{
		(pageNumber, pageSize) = (Math.Max(pageNumber, 1), Math.Max(pageSize, 1));
		var totalCount = await source.CountAsync(cancellationToken).ConfigureAwait(false);
		var items = await source.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken).ConfigureAwait(false);
		return new PagedListResult<T>(pageNumber, pageSize, totalCount, items);
	}

	/// <summary>
	/// Filters by the predicate only when the condition holds
	/// </summary>
	public static IQueryable<T> WhereIf<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate, bool condition)
		=> condition ? source.Where(predicate) : source;
}
