/*
 * Declares the contract of a repository bound to one entity type and one Context subtype:
 * transaction control, inserts, several shapes of full and partial update, deletes and queries,
 * with most operations in a sync form and an async form that takes a CancellationToken.
 * AddEFRepository registers this open generic against Repository<,> as scoped, so each DI scope
 * gets one instance per closed type. The entity set is not a member; the RepositoryExtension.Set
 * overloads read it from DbContext. The partial-update overloads take the same argument shapes
 * that DbContextExtension.Update and UpdateWithout accept.
 */
using System.Data;
using System.Linq.Expressions;
using Common.NETCore.Models;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;

namespace Common.EntityFramework.Services.Interfaces;

/// <summary>
/// Repository of one entity type on a context; <see cref="Repository{TDbContext, TEntity}"/> implements it.
/// The entity set is reached through the Set extensions, so a caller writes Repository.Set().
/// </summary>
public interface IRepository<out TDbContext, TEntity>
	where TDbContext : Context
	where TEntity : class
{
	/// <summary>
	/// The out variance on TDbContext lets an IRepository&lt;SomeContext, T&gt; be used where
	/// IRepository&lt;Context, T&gt; is expected, which is how the one-type-argument
	/// Set&lt;TEntity&gt; extension accepts repositories of any derived context.
	/// </summary>
	TDbContext DbContext { get; }
	/// <summary>
	/// Typed as nullable, so code that reads it must handle null.
	/// </summary>
	IDbContextTransaction? DbContextTransaction { get; }
	IQueryable<TEntity> SetAsTracking { get; }
	IQueryable<TEntity> SetAsNoTracking { get; }
	IRepository<TDbContext, TOtherEntity> GetRepository<TOtherEntity>() where TOtherEntity : class;
	/// <summary>
	/// IDbContextTransaction is both IDisposable and IAsyncDisposable, so a transaction returned by
	/// Begin or BeginAsync can sit in a using or await using block; the IsolationLevel overloads
	/// use the System.Data enum.
	/// </summary>
	IDbContextTransaction Begin();
	IDbContextTransaction Begin(IsolationLevel isolationLevel);
	Task<IDbContextTransaction> BeginAsync(CancellationToken cancellationToken = default);
	Task<IDbContextTransaction> BeginAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default);
	int Commit();
	Task<int> CommitAsync(CancellationToken cancellationToken = default);
	void Rollback();
	Task RollbackAsync(CancellationToken cancellationToken = default);
	/// <summary>
	/// ExecuteInTransaction takes a plain Action and has no async form; an async lambda passed as
	/// Action becomes async void, and its work is not awaited, so async callers have
	/// CommitOrRollbackAsync with its Func&lt;Task&gt;.
	/// </summary>
	void ExecuteInTransaction(Action action);
	int CommitOrRollback(Action action);
	Task<int> CommitOrRollbackAsync(Func<Task> action, CancellationToken cancellationToken = default);
	int Add(TEntity entity);
	Task<int> AddAsync(TEntity entity, CancellationToken cancellationToken = default);
	/// <summary>
	/// The batch overloads take List&lt;TEntity&gt;, not IEnumerable, so an array or query result
	/// must be turned into a list first.
	/// </summary>
	int Add(List<TEntity> entities);
	Task<int> AddAsync(List<TEntity> entities, CancellationToken cancellationToken = default);
	int AddOrUpdate(TEntity entity);
	Task<int> AddOrUpdateAsync(TEntity entity, CancellationToken cancellationToken = default);
	int AddOrUpdate(List<TEntity> entities);
	Task<int> AddOrUpdateAsync(List<TEntity> entities, CancellationToken cancellationToken = default);
	int Update(TEntity entity);
	Task<int> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default);
	int Update(List<TEntity> entities);
	Task<int> UpdateAsync(List<TEntity> entities, CancellationToken cancellationToken = default);
	/// <summary>
	/// Property names in the dictionary are plain strings, so a misspelt name surfaces only at run
	/// time; the lambda overloads below let the compiler check the member.
	/// </summary>
	int Update(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object?> propertyValues);
	Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object?> propertyValues, CancellationToken cancellationToken = default);
	/// <summary>
	/// The property is typed by TProperty, but the value is object?, so the compiler does not check
	/// that the value matches the property.
	/// </summary>
	int Update<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> propertyExpression, object? value);
	Task<int> UpdateAsync<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> propertyExpression, object? value, CancellationToken cancellationToken = default);
	/// <summary>
	/// The sync overloads use params for the trailing array; the async ones cannot, since the
	/// CancellationToken parameter has to come after it, so async callers pass an explicit array.
	/// </summary>
	int Update(TEntity entity, params string[] propertyNames);
	Task<int> UpdateAsync(TEntity entity, string[] propertyNames, CancellationToken cancellationToken = default);
	int Update(List<TEntity> entities, params string[] propertyNames);
	Task<int> UpdateAsync(List<TEntity> entities, string[] propertyNames, CancellationToken cancellationToken = default);
	/// <summary>
	/// A Func&lt;TEntity, object&gt; lambda boxes value-type members, e.g. x =&gt; x.Age becomes
	/// Convert(x.Age, object); ReflectionExtension.GetMemberName, which DbContextExtension uses for
	/// this shape, strips the Convert and yields "Age".
	/// </summary>
	int Update(TEntity entity, params Expression<Func<TEntity, object>>[] propertyExpressions);
	Task<int> UpdateAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default);
	int Update(List<TEntity> entities, params Expression<Func<TEntity, object>>[] propertyExpressions);
	Task<int> UpdateAsync(List<TEntity> entities, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default);
	int Update(Expression<Func<TEntity, bool>> whereExpression, params Expression<Func<TEntity, object>>[] propertyExpressions);
	Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default);
	/// <summary>
	/// DbContextExtension's name/value Update runs each value through Build.EnsureValueAssignable:
	/// for an int? property, "3" becomes 3 through Convert.ChangeType and null stays null, while
	/// null for a plain int throws ArgumentException.
	/// </summary>
	int Update(TEntity entity, params (string propertyName, object? value)[] keyValues);
	Task<int> UpdateAsync(TEntity entity, (string propertyName, object? value)[] keyValues, CancellationToken cancellationToken = default);
	int Update(List<TEntity> entities, params (string propertyName, object? value)[] keyValues);
	Task<int> UpdateAsync(List<TEntity> entities, (string propertyName, object? value)[] keyValues, CancellationToken cancellationToken = default);
	int Update(Expression<Func<TEntity, bool>> whereExpression, params (string propertyName, object? value)[] keyValues);
	Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, (string propertyName, object? value)[] keyValues, CancellationToken cancellationToken = default);
	int Update(TEntity entity, params (Expression<Func<TEntity, object>>, object?)[] propertyExpressions);
	Task<int> UpdateAsync(TEntity entity, (Expression<Func<TEntity, object>>, object?)[] propertyExpressions, CancellationToken cancellationToken = default);
	int Update(List<TEntity> entities, params (Expression<Func<TEntity, object>>, object?)[] propertyExpressions);
	Task<int> UpdateAsync(List<TEntity> entities, (Expression<Func<TEntity, object>>, object?)[] propertyExpressions, CancellationToken cancellationToken = default);
	int Update(Expression<Func<TEntity, bool>> whereExpression, params (Expression<Func<TEntity, object>>, object?)[] propertyExpressions);
	Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, (Expression<Func<TEntity, object>>, object?)[] propertyExpressions, CancellationToken cancellationToken = default);
	/// <summary>
	/// The setter builder is the type EF Core's own ExecuteUpdate takes, so these overloads pair a
	/// filter with setter calls and take no entity instance.
	/// </summary>
	int ExecuteUpdate(Expression<Func<TEntity, bool>> whereExpression, Action<UpdateSettersBuilder<TEntity>> setPropertyCalls);
	Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> whereExpression, Action<UpdateSettersBuilder<TEntity>> setPropertyCalls, CancellationToken cancellationToken = default);
	int ExecuteUpdate(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object?> propertyValues);
	Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object?> propertyValues, CancellationToken cancellationToken = default);
	int ExecuteUpdate(Expression<Func<TEntity, bool>> whereExpression, params (Expression<Func<TEntity, object>>, object?)[] propertyValues);
	Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> whereExpression, (Expression<Func<TEntity, object>>, object?)[] propertyValues, CancellationToken cancellationToken = default);
	/// <summary>
	/// A key is one object[] with one value per primary-key part, in key order.
	/// DbContextExtension.BuildKeyPredicate requires exactly that and throws ArgumentException on a
	/// count mismatch. For several keys it ORs them, e.g. [[1], [2]] on a one-part key gives key ==
	/// 1 || key == 2, and an empty key list gives a constant false that matches no row.
	/// </summary>
	int ExecuteUpdate(object[] keyValues, IDictionary<string, object?> propertyValues);
	Task<int> ExecuteUpdateAsync(object[] keyValues, IDictionary<string, object?> propertyValues, CancellationToken cancellationToken = default);
	int ExecuteUpdate(IEnumerable<object[]> keyValues, IDictionary<string, object?> propertyValues);
	Task<int> ExecuteUpdateAsync(IEnumerable<object[]> keyValues, IDictionary<string, object?> propertyValues, CancellationToken cancellationToken = default);
	int ExecuteUpdate(object[] keyValues, params (Expression<Func<TEntity, object>>, object?)[] propertyValues);
	Task<int> ExecuteUpdateAsync(object[] keyValues, (Expression<Func<TEntity, object>>, object?)[] propertyValues, CancellationToken cancellationToken = default);
	int ExecuteUpdate(IEnumerable<object[]> keyValues, params (Expression<Func<TEntity, object>>, object?)[] propertyValues);
	Task<int> ExecuteUpdateAsync(IEnumerable<object[]> keyValues, (Expression<Func<TEntity, object>>, object?)[] propertyValues, CancellationToken cancellationToken = default);
	/// <summary>
	/// DbContextExtension.UpdateWithout, given the same shapes, attaches a detached entity as
	/// Unchanged, sets the whole entry Modified, then clears IsModified on each named property, so
	/// every other property is written.
	/// </summary>
	int UpdateWithout(TEntity entity, params string[] propertyNames);
	Task<int> UpdateWithoutAsync(TEntity entity, string[] propertyNames, CancellationToken cancellationToken = default);
	int UpdateWithout(List<TEntity> entities, params string[] propertyNames);
	Task<int> UpdateWithoutAsync(List<TEntity> entities, string[] propertyNames, CancellationToken cancellationToken = default);
	int UpdateWithout(TEntity entity, params Expression<Func<TEntity, object>>[] propertyExpressions);
	Task<int> UpdateWithoutAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default);
	int UpdateWithout(List<TEntity> entities, params Expression<Func<TEntity, object>>[] propertyExpressions);
	Task<int> UpdateWithoutAsync(List<TEntity> entities, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default);
	/// <summary>
	/// Unlike Find, this is not params, so a key is passed as an explicit array such as new
	/// object[] { 5 }.
	/// </summary>
	int Delete(object[] keyValues);
	Task<int> DeleteAsync(object[] keyValues, CancellationToken cancellationToken = default);
	int Delete(TEntity entity);
	Task<int> DeleteAsync(TEntity entity, CancellationToken cancellationToken = default);
	int Delete(List<TEntity> entities);
	Task<int> DeleteAsync(List<TEntity> entities, CancellationToken cancellationToken = default);
	int Delete(Expression<Func<TEntity, bool>> whereExpression);
	Task<int> DeleteAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);
	int ExecuteDelete(Expression<Func<TEntity, bool>> whereExpression);
	Task<int> ExecuteDeleteAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);
	int ExecuteDelete(object[] keyValues);
	Task<int> ExecuteDeleteAsync(object[] keyValues, CancellationToken cancellationToken = default);
	int ExecuteDelete(IEnumerable<object[]> keyValues);
	Task<int> ExecuteDeleteAsync(IEnumerable<object[]> keyValues, CancellationToken cancellationToken = default);
	/// <summary>
	/// Find and FindAsync follow DbSet's own shapes: params object[] for sync, and an array plus
	/// token returning a ValueTask for async, which may be awaited only once.
	/// </summary>
	TEntity? Find(params object[] keyValues);
	ValueTask<TEntity?> FindAsync(object[] keyValues, CancellationToken cancellationToken = default);
	bool Any(Expression<Func<TEntity, bool>> whereExpression);
	Task<bool> AnyAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);
	int Count(Expression<Func<TEntity, bool>> whereExpression);
	Task<int> CountAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);
	/// <summary>
	/// LongCount returns long for match counts past int.MaxValue (2,147,483,647), which the int of
	/// Count cannot hold.
	/// </summary>
	long LongCount(Expression<Func<TEntity, bool>> whereExpression);
	Task<long> LongCountAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);
	TEntity? FirstOrDefault(Expression<Func<TEntity, bool>> whereExpression);
	Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);
	/// <summary>
	/// TProperty is inferred from the order lambda, so callers do not have to write it; isAsc is
	/// true unless given.
	/// </summary>
	TEntity? FirstOrDefault<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true);
	Task<TEntity?> FirstOrDefaultAsync<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true, CancellationToken cancellationToken = default);
	List<TEntity> ToList(Expression<Func<TEntity, bool>> whereExpression);
	Task<List<TEntity>> ToListAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);
	List<TEntity> ToList<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, int count, bool isAsc = true);
	Task<List<TEntity>> ToListAsync<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, int count, bool isAsc = true, CancellationToken cancellationToken = default);
	/// <summary>
	/// Returns the result type that QueryExtension.ToPaged builds. That helper counts the whole
	/// query, raises a page number or size below 1 to 1, and skips (pageNumber - 1) * pageSize
	/// rows, e.g. page 3 of size 20 skips 40 and takes 20.
	/// </summary>
	IPagedListResult<TEntity> Paged<TProperty>(int pageNumber, int pageSize, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true);
	Task<IPagedListResult<TEntity>> PagedAsync<TProperty>(int pageNumber, int pageSize, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true, CancellationToken cancellationToken = default);
}
