using Common.EntityFramework.Services.Interfaces;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using System.Collections.Concurrent;
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Utility;
using Common.NETCore;
using Common.NETCore.Extensions;
using Common.NETCore.Models;

namespace Common.EntityFramework.Services;

/// <summary>
/// Represents repository for table
/// </summary>
/// <typeparam name="TEntity">Entity</typeparam>
/// <param name="dbContext">EF Context</param>
public class Repository<TDbContext, TEntity>(TDbContext dbContext) : IRepository<TDbContext, TEntity>, IDisposable
	where TDbContext : Context
	where TEntity : class
{
	/// <summary>
	/// Shared by every repository instance of this entity type across threads. A null entry is
	/// cached too, so an unknown name is looked up by reflection only once.
	/// </summary>
	private static readonly ConcurrentDictionary<string, PropertyAccessor?> AccessorCache = new(StringComparer.Ordinal);
	/// <summary>
	/// Keyed by model with weak references, so entries go away with the model, and two contexts
	/// with different models do not share resolved shadow properties.
	/// </summary>
	private static readonly ConditionalWeakTable<IModel, ConcurrentDictionary<string, ExecuteUpdateProperty>> ExecuteUpdatePropertyCache = [];
	/// <summary>
	/// One closed SetProperty method per property type, reused by every ExecuteUpdate call.
	/// </summary>
	private static readonly ConcurrentDictionary<Type, MethodInfo> SetPropertyMethodCache = new();
	private static readonly MethodInfo SetPropertyValueMethod = ResolveSetPropertyValueMethod();

	/// <summary>
	/// Entity set
	/// </summary>
	private readonly DbSet<TEntity> _set = dbContext.Set<TEntity>();

	public TDbContext DbContext { get; } = dbContext;
	public IDbContextTransaction? DbContextTransaction => DbContext.Database.CurrentTransaction;
	public DbSet<TEntity> Set => _set;
	public IQueryable<TEntity> SetAsTracking => Set.AsTracking();
	public IQueryable<TEntity> SetAsNoTracking => Set.AsNoTracking();

	private readonly record struct PropertySetter(string PropertyName, Action<TEntity, object?> Setter, object? Value);

	private readonly record struct PropertyAccessor(Action<TEntity, object?> Setter, Type PropertyType);

	private readonly record struct ExecuteUpdateSetter(
		LambdaExpression PropertyExpression,
		Type PropertyType,
		object? Value);

	private readonly record struct ExecuteUpdateProperty(
		LambdaExpression PropertyExpression,
		Type PropertyType);

	/// <summary>
	/// Picks the SetProperty overload that takes a property expression and a plain value (two
	/// parameters, the second a generic parameter), not the one whose value is itself an
	/// expression. Resolved once per entity type; throws at type initialization if no such overload
	/// exists.
	/// </summary>
	private static MethodInfo ResolveSetPropertyValueMethod()
	{
		foreach (var method in typeof(UpdateSettersBuilder<TEntity>).GetMethods(BindingFlags.Instance | BindingFlags.Public))
		{
			if (method.IsGenericMethodDefinition
				&& string.Equals(method.Name, nameof(UpdateSettersBuilder<TEntity>.SetProperty), StringComparison.Ordinal))
			{
				var parameters = method.GetParameters();
				if (parameters.Length == 2)
				{
					var firstParameterType = parameters[0].ParameterType;
					if (firstParameterType.IsGenericType
						&& firstParameterType.GetGenericTypeDefinition() == typeof(Expression<>)
						&& parameters[1].ParameterType.IsGenericParameter)
					{
						return method;
					}
				}
			}
		}

		throw new InvalidOperationException("SetProperty overload for constant values was not found.");
	}

	/// <summary>
	/// Returns null when the entity has no public property of that name or no setter can be built;
	/// callers skip such names without failing.
	/// </summary>
	private static PropertyAccessor? GetAccessor(string propertyName)
	{
		return AccessorCache.GetOrAdd(propertyName, name =>
		{
			var propertyInfo = typeof(TEntity).GetProperty(name);
			var setter = propertyInfo?.GetValueSetter<TEntity>();
			return propertyInfo != null && setter != null
				? new PropertyAccessor(setter, propertyInfo.PropertyType)
				: null;
		});
	}

	/// <summary>
	/// Names with no accessor are silently dropped, so the result can be shorter than the input or
	/// empty. Each value is made assignable to the property type up front, so a bad value fails
	/// before any entity is loaded.
	/// </summary>
	private static IReadOnlyList<PropertySetter> BuildSetters(IDictionary<string, object?> propertyValues)
	{
		if (propertyValues.Count == 0)
		{
			return [];
		}

		var setters = new List<PropertySetter>(propertyValues.Count);
		foreach (var property in propertyValues)
		{
			var accessor = GetAccessor(property.Key);
			if (accessor == null)
			{
				continue;
			}

			var propertyAccessor = accessor.Value;
			var value = Build.EnsureValueAssignable(property.Value, propertyAccessor.PropertyType);
			setters.Add(new PropertySetter(property.Key, propertyAccessor.Setter, value));
		}

		return setters;
	}

	/// <summary>
	/// Change detection is turned off while setting values, because every Entry call would
	/// otherwise scan the whole tracker; marking each property IsModified makes sure the column is
	/// written even when the new value equals the old one. The previous flag is always restored.
	/// </summary>
	private static void ApplySetters(DbContext dbContext, IEnumerable<TEntity> entities, IReadOnlyList<PropertySetter> setters)
	{
		var autoDetectChangesEnabled = dbContext.ChangeTracker.AutoDetectChangesEnabled;
		try
		{
			dbContext.ChangeTracker.AutoDetectChangesEnabled = false;
			foreach (var entity in entities)
			{
				var entry = dbContext.Entry(entity);
				foreach (var property in setters)
				{
					property.Setter(entity, property.Value);
					entry.Property(property.PropertyName).IsModified = true;
				}
			}
		}
		finally
		{
			dbContext.ChangeTracker.AutoDetectChangesEnabled = autoDetectChangesEnabled;
		}
	}

	/// <summary>
	/// Same as ApplySetters for a single property, with the value already converted by the caller.
	/// </summary>
	private static void ApplySetter(
		DbContext dbContext,
		IEnumerable<TEntity> entities,
		string propertyName,
		Action<TEntity, object?> setter,
		object? value)
	{
		var autoDetectChangesEnabled = dbContext.ChangeTracker.AutoDetectChangesEnabled;
		try
		{
			dbContext.ChangeTracker.AutoDetectChangesEnabled = false;
			foreach (var entity in entities)
			{
				setter(entity, value);
				dbContext.Entry(entity).Property(propertyName).IsModified = true;
			}
		}
		finally
		{
			dbContext.ChangeTracker.AutoDetectChangesEnabled = autoDetectChangesEnabled;
		}
	}

	/// <summary>
	/// Only a direct property of the lambda parameter is accepted, for example x =&gt; x.Name. x
	/// =&gt; x.Address.City or a field throws. The lambda is rebuilt with the real property type
	/// because the incoming one returns object, which may hold a boxing Convert that SetProperty
	/// cannot use.
	/// </summary>
	private static ExecuteUpdateSetter BuildExecuteUpdateSetter(
		Expression<Func<TEntity, object>> propertyExpression,
		object? value)
	{
		var parameter = propertyExpression.Parameters[0];
		var memberExpression = Build.ExtractMemberExpression(propertyExpression.Body, nameof(propertyExpression));
		if (!ReferenceEquals(memberExpression.Expression, parameter))
		{
			throw new ArgumentException("Property expression must target a direct entity property.", nameof(propertyExpression));
		}

		if (memberExpression.Member is not PropertyInfo propertyInfo)
		{
			throw new ArgumentException("Property expression must target a property.", nameof(propertyExpression));
		}

		var propertyType = propertyInfo.PropertyType;
		var typedMemberExpression = Expression.Property(parameter, propertyInfo);
		return new ExecuteUpdateSetter(
			Expression.Lambda(typeof(Func<,>).MakeGenericType(typeof(TEntity), propertyType), typedMemberExpression, parameter),
			propertyType,
			value);
	}

	/// <summary>
	/// A CLR property is used when one exists; otherwise the name must be a property in the EF
	/// model, such as a shadow property, reached through EF.Property. Any other name throws, unlike
	/// the tracked update path that ignores unknown names.
	/// </summary>
	private ExecuteUpdateProperty ResolveExecuteUpdateProperty(string propertyName)
	{
		if (string.IsNullOrWhiteSpace(propertyName))
		{
			throw new ArgumentException("Property name cannot be null or whitespace.", nameof(propertyName));
		}

		var parameter = Expression.Parameter(typeof(TEntity), "entity");
		var propertyInfo = typeof(TEntity).GetProperty(propertyName);
		if (propertyInfo != null)
		{
			var propertyType = propertyInfo.PropertyType;
			var memberExpression = Expression.Property(parameter, propertyInfo);
			return new ExecuteUpdateProperty(
				Expression.Lambda(typeof(Func<,>).MakeGenericType(typeof(TEntity), propertyType), memberExpression, parameter),
				propertyType);
		}

		var efProperty = DbContext.Model.FindEntityType(typeof(TEntity))?.FindProperty(propertyName);
		if (efProperty == null)
		{
			throw new ArgumentException($"Property '{propertyName}' was not found on entity type '{typeof(TEntity).FullName}'.", nameof(propertyName));
		}

		var shadowPropertyType = efProperty.ClrType;
		var shadowPropertyMemberExpression = Expression.Call(
			Build.EfPropertyMethod.MakeGenericMethod(shadowPropertyType),
			parameter,
			Expression.Constant(propertyName));
		return new ExecuteUpdateProperty(
			Expression.Lambda(typeof(Func<,>).MakeGenericType(typeof(TEntity), shadowPropertyType), shadowPropertyMemberExpression, parameter),
			shadowPropertyType);
	}

	private ExecuteUpdateSetter BuildExecuteUpdateSetter(string propertyName, object? value)
	{
		// Resolution is cached per model and name, so each property name is resolved by reflection
		// once per model.
		var resolvedProperty = ExecuteUpdatePropertyCache
			.GetValue(DbContext.Model, static _ => new ConcurrentDictionary<string, ExecuteUpdateProperty>(StringComparer.Ordinal))
			.GetOrAdd(propertyName, ResolveExecuteUpdateProperty);
		return new ExecuteUpdateSetter(
			resolvedProperty.PropertyExpression,
			resolvedProperty.PropertyType,
			value);
	}

	/// <summary>
	/// SetProperty is generic over the property type, which is only known at run time, so it is
	/// closed and called through reflection for each setter.
	/// </summary>
	private static void ApplyExecuteUpdateSetters(
		UpdateSettersBuilder<TEntity> setters,
		IEnumerable<ExecuteUpdateSetter> propertyValues)
	{
		foreach (var property in propertyValues)
		{
			var setPropertyMethod = SetPropertyMethodCache.GetOrAdd(
				property.PropertyType,
				propertyType => SetPropertyValueMethod.MakeGenericMethod(propertyType));
			// The value is made to fit the property type before the reflective call, since Invoke
			// would otherwise fail on a mismatched boxed type.
			var value = Build.EnsureValueAssignable(property.Value, property.PropertyType);
			setPropertyMethod.Invoke(setters, [property.PropertyExpression, value]);
		}
	}

	/// <summary>
	/// Unknown names throw here while the setters are built, before any SQL is sent.
	/// </summary>
	private ExecuteUpdateSetter[] BuildExecuteUpdateSetters(IDictionary<string, object?> propertyValues)
	{
		return propertyValues.Count == 0
			? []
			: propertyValues.Select(value => BuildExecuteUpdateSetter(value.Key, value.Value)).ToArray();
	}

	private static ExecuteUpdateSetter[] BuildExecuteUpdateSetters(
		params (Expression<Func<TEntity, object>> PropertyExpression, object? Value)[] propertyValues)
	{
		return propertyValues is { Length: not 0 }
			? propertyValues.Select(value => BuildExecuteUpdateSetter(value.PropertyExpression, value.Value)).ToArray()
			: [];
	}

	/// <summary>
	/// The previous flag is restored even when the action throws, so the context keeps the caller's
	/// setting.
	/// </summary>
	private void WithAutoDetectChangesDisabled(Action action)
	{
		var autoDetectChangesEnabled = DbContext.ChangeTracker.AutoDetectChangesEnabled;
		try
		{
			DbContext.ChangeTracker.AutoDetectChangesEnabled = false;
			action();
		}
		finally
		{
			DbContext.ChangeTracker.AutoDetectChangesEnabled = autoDetectChangesEnabled;
		}
	}

	private void UpdateRange(IEnumerable<TEntity> entities, Action<TEntity> updateAction)
	{
		WithAutoDetectChangesDisabled(() =>
		{
			foreach (var entity in entities)
			{
				updateAction(entity);
			}
		});
	}

	/// <summary>
	/// A list passed in is used as is; any other sequence is enumerated once here so its Count
	/// check and the predicate both see the same items.
	/// </summary>
	private static IReadOnlyList<object[]> MaterializeKeyValues(IEnumerable<object[]> keyValues)
	{
		return keyValues as IReadOnlyList<object[]> ?? keyValues.ToList();
	}

	/// <summary>
	/// The action only stages changes; nothing reaches the database until SaveChanges, and the
	/// returned number is the row count it reports.
	/// </summary>
	private int ExecuteAndSave(Action action)
	{
		action();
		return DbContext.SaveChanges();
	}

	private async Task<int> ExecuteAndSaveAsync(Action action, CancellationToken cancellationToken)
	{
		action();
		return await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	private async Task<int> ExecuteAndSaveAsync(Func<Task> action, CancellationToken cancellationToken)
	{
		await action().ConfigureAwait(false);
		return await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Returns get instance of repository for entity
	/// </summary>
	/// <typeparam name="TOtherEntity"></typeparam>
	public IRepository<TDbContext, TOtherEntity> GetRepository<TOtherEntity>() where TOtherEntity : class
	{
		// The new repository shares this context, so its tracked entities and current transaction
		// are the same as this one's.
		return new Repository<TDbContext, TOtherEntity>(DbContext);
	}

	/// <summary>
	/// Free context
	/// </summary>
	public void Dispose()
	{
	}

	#region Transactions

	/// <summary>
	/// Begins transaction
	/// </summary>
	public IDbContextTransaction Begin()
	{
		return DbContext.Database.BeginTransaction();
	}

	/// <summary>
	/// Begins transaction
	/// </summary>
	public IDbContextTransaction Begin(IsolationLevel isolationLevel)
	{
		return DbContext.Database.BeginTransaction(isolationLevel);
	}

	/// <summary>
	/// Begins transaction async
	/// </summary>
	public Task<IDbContextTransaction> BeginAsync(CancellationToken cancellationToken = default)
	{
		return DbContext.Database.BeginTransactionAsync(cancellationToken);
	}

	/// <summary>
	/// Begins transaction async
	/// </summary>
	public Task<IDbContextTransaction> BeginAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
	{
		return DbContext.Database.BeginTransactionAsync(isolationLevel, cancellationToken);
	}

	/// <summary>
	/// Commits transaction
	/// </summary>
	public int Commit()
	{
		// Throws when no transaction has been begun on this context. Pending changes are saved
		// inside the transaction before it is committed, and the transaction is disposed even when
		// saving fails.
		var transaction = Guard.NotNull(DbContextTransaction);
		try
		{
			var rows = DbContext.SaveChanges();
			transaction.Commit();
			return rows;
		}
		finally
		{
			transaction.Dispose();
		}
	}

	/// <summary>
	/// Commits transaction async
	/// </summary>
	public async Task<int> CommitAsync(CancellationToken cancellationToken = default)
	{
		// Same order as Commit: save, then commit, then always dispose.
		var transaction = Guard.NotNull(DbContextTransaction);
		try
		{
			var rows = await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
			await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
			return rows;
		}
		finally
		{
			await transaction.DisposeAsync().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Rollback
	/// </summary>
	public void Rollback()
	{
		// Throws when no transaction is open; the transaction is disposed whether or not the
		// rollback succeeds.
		var transaction = Guard.NotNull(DbContextTransaction);
		try
		{
            transaction.Rollback();
		}
		finally
		{
			transaction.Dispose();
		}
	}

	/// <summary>
	/// Rollback
	/// </summary>
	public async Task RollbackAsync(CancellationToken cancellationToken = default)
	{
		var transaction = Guard.NotNull(DbContextTransaction);
		try
		{
			await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
        }
		finally
		{
			await transaction.DisposeAsync().ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Executes action in the transaction created
	/// </summary>
	public void ExecuteInTransaction(Action action)
	{
		// if transaction already exists
		if (DbContextTransaction != null)
		{
			action();
			return;
		}

		// A transaction opened here is committed only if the action completes, and rolled back and
		// rethrown otherwise. The action must save its own changes, since no SaveChanges is called
		// here.
		using var transaction = Begin();
		try
		{
			action();
			transaction.Commit();
		}
		catch
		{
			transaction.Rollback();
			throw;
		}
	}

	/// <summary>
	/// Executes action in the transaction created
	/// </summary>
	public int CommitOrRollback(Action action)
	{
		// if transaction already exists
		if (DbContextTransaction != null)
		{
			action();
			return DbContext.SaveChanges();
		}

		// Saving happens before commit so that a failing save rolls back together with the
		// action's work.
		using var transaction = Begin();
		try
		{
			action();
			var rows = DbContext.SaveChanges();
			transaction.Commit();
			return rows;
		}
		catch
		{
			transaction.Rollback();
			throw;
		}
	}

	/// <summary>
	/// Executes action in the transaction created
	/// </summary>
	public async Task<int> CommitOrRollbackAsync(Func<Task> action, CancellationToken cancellationToken = default)
	{
		// if transaction already exists
		if (DbContextTransaction != null)
		{
			await action().ConfigureAwait(false);
			return await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
		}

		var transaction = await BeginAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			await action().ConfigureAwait(false);
			var rows = await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
			await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
			return rows;
		}
		catch
		{
			// Rollback ignores the caller's token, so a cancelled operation is still rolled back
			// instead of being cut short.
			await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
			throw;
		}
		finally
		{
			await transaction.DisposeAsync().ConfigureAwait(false);
		}
	}
	#endregion
	#region Create

	/// <summary>
	/// Adds new entity into the database
	/// </summary>
	public int Add(TEntity entity)
	{
		return ExecuteAndSave(() => Set.Add(entity));
	}

	/// <summary>
	/// Adds new entity into the database
	/// </summary>
	public Task<int> AddAsync(TEntity entity, CancellationToken cancellationToken = default)
	{
		// AddAsync is awaited inside the action so that value generators that need the database
		// run before SaveChangesAsync.
		return ExecuteAndSaveAsync(async () => await Set.AddAsync(entity, cancellationToken).ConfigureAwait(false), cancellationToken);
	}

	/// <summary>
	/// Adds range of entities into the database
	/// </summary>
	public int Add(List<TEntity> entities)
	{
		return ExecuteAndSave(() => Set.AddRange(entities));
	}

	/// <summary>
	/// Adds range of entities into the database
	/// </summary>
	public Task<int> AddAsync(List<TEntity> entities, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => Set.AddRangeAsync(entities, cancellationToken), cancellationToken);
	}

	/// <summary>
	/// Adds or updates entity in the database
	/// </summary>
	public int AddOrUpdate(TEntity entity)
	{
		return AddOrUpdate([entity]);
	}

	/// <summary>
	/// Adds or updates entity in the database
	/// </summary>
	public Task<int> AddOrUpdateAsync(TEntity entity, CancellationToken cancellationToken = default)
	{
		return AddOrUpdateAsync([entity], cancellationToken);
	}

	/// <summary>
	/// Adds range of entities or updates them in the database
	/// </summary>
	public int AddOrUpdate(List<TEntity> entities)
	{
		// Loading the matching rows into the change tracker first is what lets ApplyUpserts find
		// them in Set.Local; without this step every entity would be added and existing keys would
		// fail on insert.
		foreach (var query in GetUpsertQueries(entities))
		{
			query.Load();
		}

		return ExecuteAndSave(() => ApplyUpserts(entities));
	}

	/// <summary>
	/// Adds range of entities or updates them in the database
	/// </summary>
	public async Task<int> AddOrUpdateAsync(List<TEntity> entities, CancellationToken cancellationToken = default)
	{
		// Checked before any key lookup is sent, so a cancelled call stages nothing.
		cancellationToken.ThrowIfCancellationRequested();

		foreach (var query in GetUpsertQueries(entities))
		{
			await query.LoadAsync(cancellationToken).ConfigureAwait(false);
		}

		return await ExecuteAndSaveAsync(() => ApplyUpserts(entities), cancellationToken).ConfigureAwait(false);
	}

	private IEnumerable<IQueryable<TEntity>> GetUpsertQueries(List<TEntity> entities)
	{
		var key = DbContext.GetPrimaryKey<TEntity>();
		var localEntries = Set.Local;

		// Only entities with a set key that are not already tracked are looked up; an unset key is
		// always treated as new in ApplyUpserts.
		var identifiers = entities
			.Select(entity => DbContext.Entry(entity))
			.Where(entry => entry.IsKeySet)
			.Select(entry => key.Properties
				.Select(property => entry.Property(property.Name).CurrentValue!)
				.ToArray())
			.Where(values => localEntries.FindEntryUntyped(values) == null);

		// Key sets are queried in chunks of 500 so a single IN or OR predicate does not grow with
		// the whole input; the cast holds because Chunk yields arrays.
		foreach (var keyValues in identifiers.Chunk(500))
		{
			yield return SetAsTracking.Where(DbContext.BuildKeyPredicate<TEntity>((IReadOnlyList<object[]>)keyValues));
		}
	}

	private void ApplyUpserts(List<TEntity> entities)
	{
		var key = DbContext.GetPrimaryKey<TEntity>();
		// Auto-detect is off for the loop, so changes are found only through the explicit Add,
		// SetValues and Update calls; SaveChanges detects changes again once the flag is restored.
		WithAutoDetectChangesDisabled(() =>
		{
			foreach (var entity in entities)
			{
				var entry = DbContext.Entry(entity);
				var values = key.Properties
					.Select(property => entry.Property(property.Name).CurrentValue!)
					.ToArray();

				// An entity whose key is not set is never matched, so it always goes to Set.Add.
				var localEntry = entry.IsKeySet
					? Set.Local.FindEntryUntyped(values)
					: null;

				if (localEntry == null)
				{
					Set.Add(entity);
					continue;
				}

				// Values are copied onto the tracked instance instead of attaching the passed one,
				// because attaching a second instance with the same key would throw.
				localEntry.CurrentValues.SetValues(entity);
				// An entry already in the Added state stays Added so it is still inserted; calling
				// Update on it would turn the insert into an update of a row that does not exist.
				if (localEntry.State != EntityState.Added)
				{
					DbContext.Update(localEntry.Entity);
				}
			}
		});
	}
	#endregion

	#region Update

	/// <summary>
	/// Updates entity in the database
	/// </summary>
	public int Update(TEntity entity)
	{
		return ExecuteAndSave(() => Set.Update(entity));
	}

	/// <summary>
	/// Updates entity in the database
	/// </summary>
	public Task<int> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => Set.Update(entity), cancellationToken);
	}

	/// <summary>
	/// Updates range of entities in the database
	/// </summary>
	public int Update(List<TEntity> entities)
	{
		return ExecuteAndSave(() => Set.UpdateRange(entities));
	}

	/// <summary>
	/// Updates range of entities in the database
	/// </summary>
	public Task<int> UpdateAsync(List<TEntity> entities, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => Set.UpdateRange(entities), cancellationToken);
	}

	/// <summary>
	/// Updates entities matching predicate by explicit property values
	/// </summary>
	public int Update(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object?> propertyValues)
	{
		// An empty map, or one whose names all fail to resolve, returns 0 without querying.
		if (propertyValues.Count == 0)
		{
			return 0;
		}

		var setters = BuildSetters(propertyValues);
		if (setters.Count == 0)
		{
			return 0;
		}

		// Rows are loaded tracked and only the named columns are marked modified, so the UPDATE
		// touches those columns and nothing else. No matches or no usable names give 0 without a
		// save.
		var entities = SetAsTracking.Where(whereExpression).ToList();
		ApplySetters(DbContext, entities, setters);
		return DbContext.SaveChanges();
	}

	/// <summary>
	/// Updates entities matching predicate by explicit property values
	/// </summary>
	public async Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object?> propertyValues, CancellationToken cancellationToken = default)
	{
		if (propertyValues.Count == 0)
		{
			return 0;
		}

		var setters = BuildSetters(propertyValues);
		if (setters.Count == 0)
		{
			return 0;
		}

		var entities = await SetAsTracking.Where(whereExpression).ToListAsync(cancellationToken).ConfigureAwait(false);
		ApplySetters(DbContext, entities, setters);
		return await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Updates entities matching predicate by selected property
	/// </summary>
	public int Update<TProperty>(
		Expression<Func<TEntity, bool>> whereExpression,
		Expression<Func<TEntity, TProperty>> propertyExpression,
		object? value)
	{
		// An unknown property name returns 0 without loading rows.
		var propertyName = propertyExpression.GetMemberName();
		var accessor = GetAccessor(propertyName);
		if (accessor == null)
		{
			return 0;
		}

		var propertyValue = accessor.Value;
		var assignedValue = Build.EnsureValueAssignable(value, propertyValue.PropertyType);

		var entities = SetAsTracking.Where(whereExpression).ToList();
		ApplySetter(DbContext, entities, propertyName, propertyValue.Setter, assignedValue);
		return DbContext.SaveChanges();
	}

	/// <summary>
	/// Updates entities matching predicate by selected property
	/// </summary>
	public async Task<int> UpdateAsync<TProperty>(
		Expression<Func<TEntity, bool>> whereExpression,
		Expression<Func<TEntity, TProperty>> propertyExpression,
		object? value,
		CancellationToken cancellationToken = default)
	{
		var propertyName = propertyExpression.GetMemberName();
		var accessor = GetAccessor(propertyName);
		if (accessor == null)
		{
			return 0;
		}

		var propertyValue = accessor.Value;
		var assignedValue = Build.EnsureValueAssignable(value, propertyValue.PropertyType);

		var entities = await SetAsTracking.Where(whereExpression).ToListAsync(cancellationToken).ConfigureAwait(false);
		ApplySetter(DbContext, entities, propertyName, propertyValue.Setter, assignedValue);
		return await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Updates entity in database origin.
	/// Only updated value will be written for specific column.
	/// </summary>
	public int Update(TEntity entity, params string[] propertyNames)
	{
		return ExecuteAndSave(() => DbContext.Update(entity, propertyNames));
	}

	/// <summary>
	/// Updates entity in database origin.
	/// Only updated value will be written for specific column.
	/// </summary>
	public Task<int> UpdateAsync(TEntity entity, string[] propertyNames, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => DbContext.Update(entity, propertyNames), cancellationToken);
	}

	/// <summary>
	/// Updates entities in database origin.
	/// Only updated value will be written for specific column.
	/// </summary>
	public int Update(List<TEntity> entities, params string[] propertyNames)
	{
		return ExecuteAndSave(() => UpdateRange(entities, entity => DbContext.Update(entity, propertyNames)));
	}

	/// <summary>
	/// Updates entities in database origin.
	/// Only updated value will be written for specific column.
	/// </summary>
	public Task<int> UpdateAsync(List<TEntity> entities, string[] propertyNames, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => UpdateRange(entities, entity => DbContext.Update(entity, propertyNames)), cancellationToken);
	}

	/// <summary>
	/// Updates entity in database origin.
	/// Only updated value will be written for specific column.
	/// </summary>
	public int Update(TEntity entity, params Expression<Func<TEntity, object>>[] propertyExpressions)
	{
		return ExecuteAndSave(() => DbContext.Update(entity, propertyExpressions));
	}

	/// <summary>
	/// Updates entity in database origin.
	/// Only updated value will be written for specific column.
	/// </summary>
	public Task<int> UpdateAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => DbContext.Update(entity, propertyExpressions), cancellationToken);
	}

	/// <summary>
	/// Updates entities in database origin.
	/// Only updated value will be written for specific column.
	/// </summary>
	public int Update(List<TEntity> entities, params Expression<Func<TEntity, object>>[] propertyExpressions)
	{
		return ExecuteAndSave(() => UpdateRange(entities, entity => DbContext.Update(entity, propertyExpressions)));
	}

	/// <summary>
	/// Updates entities in database origin.
	/// Only updated value will be written for specific column.
	/// </summary>
	public Task<int> UpdateAsync(List<TEntity> entities, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => UpdateRange(entities, entity => DbContext.Update(entity, propertyExpressions)), cancellationToken);
	}

	/// <summary>
	/// Updates entities in database origin by predicate.
	/// Only updated value will be written for specific column.
	/// </summary>
	public int Update(Expression<Func<TEntity, bool>> whereExpression, params Expression<Func<TEntity, object>>[] propertyExpressions)
	{
		// Rows are loaded untracked and then attached by the list overload, which marks only the
		// given columns as modified.
		var entities = SetAsNoTracking.Where(whereExpression).ToList();
		return Update(entities, propertyExpressions);
	}

	/// <summary>
	/// Updates entities in database origin by predicate.
	/// Only updated value will be written for specific column.
	/// </summary>
	public async Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default)
	{
		var entities = await SetAsNoTracking.Where(whereExpression).ToListAsync(cancellationToken).ConfigureAwait(false);
		return await UpdateAsync(entities, propertyExpressions, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Updates entity in database origin.
	/// Only updated value will be written for specific column with specific value.
	/// </summary>
	public int Update(TEntity entity, params (string propertyName, object? value)[] keyValues)
	{
		return ExecuteAndSave(() => DbContext.Update(entity, keyValues));
	}

	/// <summary>
	/// Updates entity in database origin.
	/// Only updated value will be written for specific column with specific value.
	/// </summary>
	public Task<int> UpdateAsync(TEntity entity, (string propertyName, object? value)[] keyValues, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => DbContext.Update(entity, keyValues), cancellationToken);
	}

	/// <summary>
	/// Updates entities in database origin.
	/// Only updated value will be written for specific column with specific value.
	/// </summary>
	public int Update(List<TEntity> entities, params (string propertyName, object? value)[] keyValues)
	{
		return ExecuteAndSave(() => UpdateRange(entities, entity => DbContext.Update(entity, keyValues)));
	}

	/// <summary>
	/// Updates entities in database origin.
	/// Only updated value will be written for specific column with specific value.
	/// </summary>
	public Task<int> UpdateAsync(List<TEntity> entities, (string propertyName, object? value)[] keyValues, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => UpdateRange(entities, entity => DbContext.Update(entity, keyValues)), cancellationToken);
	}

	/// <summary>
	/// Updates entities in database origin by predicate.
	/// Only updated value will be written for specific column with specific value.
	/// </summary>
	public int Update(Expression<Func<TEntity, bool>> whereExpression, params (string propertyName, object? value)[] keyValues)
	{
		var entities = SetAsNoTracking.Where(whereExpression).ToList();
		return Update(entities, keyValues);
	}

	/// <summary>
	/// Updates entities in database origin by predicate.
	/// Only updated value will be written for specific column with specific value.
	/// </summary>
	public async Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, (string propertyName, object? value)[] keyValues, CancellationToken cancellationToken = default)
	{
		var entities = await SetAsNoTracking.Where(whereExpression).ToListAsync(cancellationToken).ConfigureAwait(false);
		return await UpdateAsync(entities, keyValues, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Updates entity in database origin.
	/// Only updated value will be written for specific column.
	/// </summary>
	public int Update(TEntity entity, params (Expression<Func<TEntity, object>>, object?)[] propertyExpressions)
	{
		return ExecuteAndSave(() => DbContext.Update(entity, propertyExpressions));
	}

	/// <summary>
	/// Updates entity in database origin.
	/// Only updated value will be written for specific column.
	/// </summary>
	public Task<int> UpdateAsync(TEntity entity, (Expression<Func<TEntity, object>>, object?)[] propertyExpressions, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => DbContext.Update(entity, propertyExpressions), cancellationToken);
	}

	/// <summary>
	/// Updates entities in database origin.
	/// Only updated value will be written for specific column.
	/// </summary>
	public int Update(List<TEntity> entities, params (Expression<Func<TEntity, object>>, object?)[] propertyExpressions)
	{
		return ExecuteAndSave(() => UpdateRange(entities, entity => DbContext.Update(entity, propertyExpressions)));
	}

	/// <summary>
	/// Updates entities in database origin.
	/// Only updated value will be written for specific column.
	/// </summary>
	public Task<int> UpdateAsync(List<TEntity> entities, (Expression<Func<TEntity, object>>, object?)[] propertyExpressions, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => UpdateRange(entities, entity => DbContext.Update(entity, propertyExpressions)), cancellationToken);
	}

	/// <summary>
	/// Updates entities in database origin by predicate.
	/// Only updated value will be written for specific column.
	/// </summary>
	public int Update(Expression<Func<TEntity, bool>> whereExpression, params (Expression<Func<TEntity, object>>, object?)[] propertyExpressions)
	{
		var entities = SetAsNoTracking.Where(whereExpression).ToList();
		return Update(entities, propertyExpressions);
	}

	/// <summary>
	/// Updates entities in database origin by predicate.
	/// Only updated value will be written for specific column.
	/// </summary>
	public async Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, (Expression<Func<TEntity, object>>, object?)[] propertyExpressions, CancellationToken cancellationToken = default)
	{
		var entities = await SetAsNoTracking.Where(whereExpression).ToListAsync(cancellationToken).ConfigureAwait(false);
		return await UpdateAsync(entities, propertyExpressions, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Updates entities matching predicate by explicit property expression values
	/// </summary>
	public int ExecuteUpdate(Expression<Func<TEntity, bool>> whereExpression, Action<UpdateSettersBuilder<TEntity>> setPropertyCalls)
	{
		// Runs one UPDATE statement in the database; tracked entities in this context are not
		// changed and no SaveChanges is involved.
		return Set.Where(whereExpression).ExecuteUpdate(setPropertyCalls);
	}

	/// <summary>
	/// Updates entities matching predicate by explicit property expression values
	/// </summary>
	public Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> whereExpression, Action<UpdateSettersBuilder<TEntity>> setPropertyCalls, CancellationToken cancellationToken = default)
	{
		return Set.Where(whereExpression).ExecuteUpdateAsync(setPropertyCalls, cancellationToken);
	}

	/// <summary>
	/// Updates entities matching predicate by explicit property values
	/// </summary>
	public int ExecuteUpdate(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object?> propertyValues)
	{
		// An empty set of setters returns 0 so no UPDATE without a SET clause is sent.
		var setters = BuildExecuteUpdateSetters(propertyValues);
		if (setters.Length == 0)
		{
			return 0;
		}

		return Set.Where(whereExpression).ExecuteUpdate(settersBuilder =>
		{
			ApplyExecuteUpdateSetters(settersBuilder, setters);
		});
	}

	/// <summary>
	/// Updates entities matching predicate by explicit property values
	/// </summary>
	public Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object?> propertyValues, CancellationToken cancellationToken = default)
	{
		var setters = BuildExecuteUpdateSetters(propertyValues);
		if (setters.Length == 0)
		{
			return Task.FromResult(0);
		}

		return Set.Where(whereExpression).ExecuteUpdateAsync(settersBuilder =>
		{
			ApplyExecuteUpdateSetters(settersBuilder, setters);
		}, cancellationToken);
	}

	/// <summary>
	/// Updates entities matching predicate by explicit property expression values
	/// </summary>
	public int ExecuteUpdate(Expression<Func<TEntity, bool>> whereExpression, params (Expression<Func<TEntity, object>>, object?)[] propertyValues)
	{
		var setters = BuildExecuteUpdateSetters(propertyValues);
		if (setters.Length == 0)
		{
			return 0;
		}

		return Set.Where(whereExpression).ExecuteUpdate(settersBuilder =>
		{
			ApplyExecuteUpdateSetters(settersBuilder, setters);
		});
	}

	/// <summary>
	/// Updates entities matching predicate by explicit property expression values
	/// </summary>
	public Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> whereExpression, (Expression<Func<TEntity, object>>, object?)[] propertyValues, CancellationToken cancellationToken = default)
	{
		var setters = BuildExecuteUpdateSetters(propertyValues);
		if (setters.Length == 0)
		{
			return Task.FromResult(0);
		}

		return Set.Where(whereExpression).ExecuteUpdateAsync(settersBuilder =>
		{
			ApplyExecuteUpdateSetters(settersBuilder, setters);
		}, cancellationToken);
	}

	/// <summary>
	/// Updates entities matching key values by explicit property values
	/// </summary>
	public int ExecuteUpdate(object[] keyValues, IDictionary<string, object?> propertyValues)
	{
		if (propertyValues.Count == 0)
		{
			return 0;
		}

		// The key values must match the primary key parts in order; a wrong count or type is left
		// to BuildKeyPredicate.
		var whereExpression = DbContext.BuildKeyPredicate<TEntity>(keyValues);
		return ExecuteUpdate(whereExpression, propertyValues);
	}

	/// <summary>
	/// Updates entities matching key values by explicit property values
	/// </summary>
	public Task<int> ExecuteUpdateAsync(object[] keyValues, IDictionary<string, object?> propertyValues, CancellationToken cancellationToken = default)
	{
		if (propertyValues.Count == 0)
		{
			return Task.FromResult(0);
		}

		var whereExpression = DbContext.BuildKeyPredicate<TEntity>(keyValues);
		return ExecuteUpdateAsync(whereExpression, propertyValues, cancellationToken);
	}

	/// <summary>
	/// Updates entities matching multiple key values by explicit property values
	/// </summary>
	public int ExecuteUpdate(IEnumerable<object[]> keyValues, IDictionary<string, object?> propertyValues)
	{
		if (propertyValues.Count == 0)
		{
			return 0;
		}

		// An empty key list returns 0, so no predicate that matches nothing, or everything, is
		// sent.
		var keyValuesBatch = MaterializeKeyValues(keyValues);
		if (keyValuesBatch.Count == 0)
		{
			return 0;
		}

		var whereExpression = DbContext.BuildKeyPredicate<TEntity>(keyValuesBatch);
		return ExecuteUpdate(whereExpression, propertyValues);
	}

	/// <summary>
	/// Updates entities matching multiple key values by explicit property values
	/// </summary>
	public Task<int> ExecuteUpdateAsync(IEnumerable<object[]> keyValues, IDictionary<string, object?> propertyValues, CancellationToken cancellationToken = default)
	{
		if (propertyValues.Count == 0)
		{
			return Task.FromResult(0);
		}

		var keyValuesBatch = MaterializeKeyValues(keyValues);
		if (keyValuesBatch.Count == 0)
		{
			return Task.FromResult(0);
		}

		var whereExpression = DbContext.BuildKeyPredicate<TEntity>(keyValuesBatch);
		return ExecuteUpdateAsync(whereExpression, propertyValues, cancellationToken);
	}

	/// <summary>
	/// Updates entities matching key values by explicit property expression values
	/// </summary>
	public int ExecuteUpdate(object[] keyValues, params (Expression<Func<TEntity, object>>, object?)[] propertyValues)
	{
		if (propertyValues is not { Length: not 0 })
		{
			return 0;
		}

		var whereExpression = DbContext.BuildKeyPredicate<TEntity>(keyValues);
		return ExecuteUpdate(whereExpression, propertyValues);
	}

	/// <summary>
	/// Updates entities matching key values by explicit property expression values
	/// </summary>
	public Task<int> ExecuteUpdateAsync(object[] keyValues, (Expression<Func<TEntity, object>>, object?)[] propertyValues, CancellationToken cancellationToken = default)
	{
		if (propertyValues is not { Length: not 0 })
		{
			return Task.FromResult(0);
		}

		var whereExpression = DbContext.BuildKeyPredicate<TEntity>(keyValues);
		return ExecuteUpdateAsync(whereExpression, propertyValues, cancellationToken);
	}

	/// <summary>
	/// Updates entities matching multiple key values by explicit property expression values
	/// </summary>
	public int ExecuteUpdate(IEnumerable<object[]> keyValues, params (Expression<Func<TEntity, object>>, object?)[] propertyValues)
	{
		if (propertyValues is not { Length: not 0 })
		{
			return 0;
		}

		var keyValuesBatch = MaterializeKeyValues(keyValues);
		if (keyValuesBatch.Count == 0)
		{
			return 0;
		}

		var whereExpression = DbContext.BuildKeyPredicate<TEntity>(keyValuesBatch);
		return ExecuteUpdate(whereExpression, propertyValues);
	}

	/// <summary>
	/// Updates entities matching multiple key values by explicit property expression values
	/// </summary>
	public Task<int> ExecuteUpdateAsync(IEnumerable<object[]> keyValues, (Expression<Func<TEntity, object>>, object?)[] propertyValues, CancellationToken cancellationToken = default)
	{
		if (propertyValues is not { Length: not 0 })
		{
			return Task.FromResult(0);
		}

		var keyValuesBatch = MaterializeKeyValues(keyValues);
		if (keyValuesBatch.Count == 0)
		{
			return Task.FromResult(0);
		}

		var whereExpression = DbContext.BuildKeyPredicate<TEntity>(keyValuesBatch);
		return ExecuteUpdateAsync(whereExpression, propertyValues, cancellationToken);
	}

	/// <summary>
	/// Updates entity in database origin.
	/// All columns except values in the propertyNames will be updated.
	/// </summary>
	public int UpdateWithout(TEntity entity, params string[] propertyNames)
	{
		return ExecuteAndSave(() => DbContext.UpdateWithout(entity, propertyNames));
	}

	/// <summary>
	/// Updates entity in database origin.
	/// All columns except values in the propertyNames will be updated.
	/// </summary>
	public Task<int> UpdateWithoutAsync(TEntity entity, string[] propertyNames, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => DbContext.UpdateWithout(entity, propertyNames), cancellationToken);
	}

	/// <summary>
	/// Updates entities in database origin.
	/// All columns except values in the propertyNames will be updated.
	/// </summary>
	public int UpdateWithout(List<TEntity> entities, params string[] propertyNames)
	{
		return ExecuteAndSave(() => UpdateRange(entities, entity => DbContext.UpdateWithout(entity, propertyNames)));
	}

	/// <summary>
	/// Updates entities in database origin.
	/// All columns except values in the propertyNames will be updated.
	/// </summary>
	public Task<int> UpdateWithoutAsync(List<TEntity> entities, string[] propertyNames, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => UpdateRange(entities, entity => DbContext.UpdateWithout(entity, propertyNames)), cancellationToken);
	}

	/// <summary>
	/// Updates entity in database origin.
	/// All columns except values in the propertyExpressions will be updated.
	/// </summary>
	public int UpdateWithout(TEntity entity, params Expression<Func<TEntity, object>>[] propertyExpressions)
	{
		return ExecuteAndSave(() => DbContext.UpdateWithout(entity, propertyExpressions));
	}

	/// <summary>
	/// Updates entity in database origin.
	/// All columns except values in the propertyExpressions will be updated.
	/// </summary>
	public Task<int> UpdateWithoutAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => DbContext.UpdateWithout(entity, propertyExpressions), cancellationToken);
	}

	/// <summary>
	/// Updates entities in database origin.
	/// All columns except values in the propertyExpressions will be updated.
	/// </summary>
	public int UpdateWithout(List<TEntity> entities, params Expression<Func<TEntity, object>>[] propertyExpressions)
	{
		return ExecuteAndSave(() => UpdateRange(entities, entity => DbContext.UpdateWithout(entity, propertyExpressions)));
	}

	/// <summary>
	/// Updates entities in database origin.
	/// All columns except values in the propertyExpressions will be updated.
	/// </summary>
	public Task<int> UpdateWithoutAsync(List<TEntity> entities, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => UpdateRange(entities, entity => DbContext.UpdateWithout(entity, propertyExpressions)), cancellationToken);
	}

	#endregion
	#region Delete

	/// <summary>
	/// Removes entity from the database
	/// </summary>
	public int Delete(object[] keyValues)
	{
		// A key with no matching row returns 0 instead of throwing. Find checks tracked entities
		// first and only queries if none is found.
		var entity = DbContext.Find<TEntity>(keyValues);
		return entity == null ? 0 : ExecuteAndSave(() => Set.Remove(entity));
	}

	/// <summary>
	/// Removes entity from the database
	/// </summary>
	public async Task<int> DeleteAsync(object[] keyValues, CancellationToken cancellationToken = default)
	{
		var entity = await DbContext.FindAsync<TEntity>(keyValues, cancellationToken).ConfigureAwait(false);
		return entity == null ? 0 : await ExecuteAndSaveAsync(() => Set.Remove(entity), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Removes entity from the database
	/// </summary>
	public int Delete(TEntity entity)
	{
		return ExecuteAndSave(() => Set.Remove(entity));
	}

	/// <summary>
	/// Removes entity from the database
	/// </summary>
	public Task<int> DeleteAsync(TEntity entity, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => Set.Remove(entity), cancellationToken);
	}

	/// <summary>
	/// Removes range of entities from the database
	/// </summary>
	public int Delete(List<TEntity> entities)
	{
		return ExecuteAndSave(() => Set.RemoveRange(entities));
	}

	/// <summary>
	/// Removes range of entities from the database
	/// </summary>
	public Task<int> DeleteAsync(List<TEntity> entities, CancellationToken cancellationToken = default)
	{
		return ExecuteAndSaveAsync(() => Set.RemoveRange(entities), cancellationToken);
	}

	/// <summary>
	/// Removes range of entities from the database by the condition
	/// </summary>
	public int Delete(Expression<Func<TEntity, bool>> whereExpression)
	{
		// Here the query is run lazily inside RemoveRange, which attaches the untracked rows and
		// marks them Deleted; one DELETE per row is sent on save.
		var entities = SetAsNoTracking.Where(whereExpression);

		return ExecuteAndSave(() => Set.RemoveRange(entities));
	}

	/// <summary>
	/// Removes range of entities from the database by the condition
	/// </summary>
	public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
	{
		var entities = await SetAsNoTracking.Where(whereExpression).ToListAsync(cancellationToken).ConfigureAwait(false);

		return await ExecuteAndSaveAsync(() => Set.RemoveRange(entities), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Removes range of entities in db-side by the condition
	/// </summary>
	public int ExecuteDelete(Expression<Func<TEntity, bool>> whereExpression)
	{
		// Deletes on the database side in one statement; entities already tracked by this context
		// stay tracked as they were.
		return Set.Where(whereExpression).ExecuteDelete();
	}

	/// <summary>
	/// Removes range of entities in db-side by the condition
	/// </summary>
	public Task<int> ExecuteDeleteAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
	{
		return Set.Where(whereExpression).ExecuteDeleteAsync(cancellationToken);
	}

	/// <summary>
	/// Removes range of entities in db-side by the key predicate
	/// </summary>
	public int ExecuteDelete(object[] keyValues)
	{
		var whereExpression = DbContext.BuildKeyPredicate<TEntity>(keyValues);
		return Set.Where(whereExpression).ExecuteDelete();
	}

	/// <summary>
	/// Removes range of entities in db-side by the key predicate
	/// </summary>
	public Task<int> ExecuteDeleteAsync(object[] keyValues, CancellationToken cancellationToken = default)
	{
		var whereExpression = DbContext.BuildKeyPredicate<TEntity>(keyValues);
		return Set.Where(whereExpression).ExecuteDeleteAsync(cancellationToken);
	}

	/// <summary>
	/// Removes entities in db-side by multiple key values
	/// </summary>
	public int ExecuteDelete(IEnumerable<object[]> keyValues)
	{
		// An empty key list returns 0 without sending a statement.
		var keyValuesBatch = MaterializeKeyValues(keyValues);
		if (keyValuesBatch.Count == 0)
		{
			return 0;
		}

		var whereExpression = DbContext.BuildKeyPredicate<TEntity>(keyValuesBatch);
		return Set.Where(whereExpression).ExecuteDelete();
	}

	/// <summary>
	/// Removes entities in db-side by multiple key values
	/// </summary>
	public Task<int> ExecuteDeleteAsync(IEnumerable<object[]> keyValues, CancellationToken cancellationToken = default)
	{
		var keyValuesBatch = MaterializeKeyValues(keyValues);
		if (keyValuesBatch.Count == 0)
		{
			return Task.FromResult(0);
		}

		var whereExpression = DbContext.BuildKeyPredicate<TEntity>(keyValuesBatch);
		return Set.Where(whereExpression).ExecuteDeleteAsync(cancellationToken);
	}

	#endregion

	#region Etc

	/// <summary>
	/// Finds entity by keys
	/// </summary>
	public TEntity? Find(params object[] keyValues)
	{
		return DbContext.Find<TEntity>(keyValues);
	}

	/// <summary>
	/// Finds entity by keys
	/// </summary>
	public ValueTask<TEntity?> FindAsync(object[] keyValues, CancellationToken cancellationToken = default)
	{
		return DbContext.FindAsync<TEntity>(keyValues, cancellationToken);
	}

	/// <summary>
	/// Checks any entities by the condition as no tracking
	/// </summary>
	public bool Any(Expression<Func<TEntity, bool>> whereExpression)
	{
		return SetAsNoTracking.Any(whereExpression);
	}

	/// <summary>
	/// Checks any entities by the condition as no tracking
	/// </summary>
	public Task<bool> AnyAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
	{
		return SetAsNoTracking.AnyAsync(whereExpression, cancellationToken);
	}

	/// <summary>
	/// Counts entities by the condition as no tracking
	/// </summary>
	public int Count(Expression<Func<TEntity, bool>> whereExpression)
	{
		return SetAsNoTracking.Count(whereExpression);
	}

	/// <summary>
	/// Counts entities by the condition as no tracking
	/// </summary>
	public Task<int> CountAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
	{
		return SetAsNoTracking.CountAsync(whereExpression, cancellationToken);
	}

	/// <summary>
	/// Counts entities by the condition as no tracking
	/// </summary>
	public long LongCount(Expression<Func<TEntity, bool>> whereExpression)
	{
		return SetAsNoTracking.LongCount(whereExpression);
	}

	/// <summary>
	/// Counts entities by the condition as no tracking
	/// </summary>
	public Task<long> LongCountAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
	{
		return SetAsNoTracking.LongCountAsync(whereExpression, cancellationToken);
	}

		/// <summary>
		/// Returns first entity by condition as no tracking
		/// </summary>
	public TEntity? FirstOrDefault(Expression<Func<TEntity, bool>> whereExpression)
	{
		return SetAsNoTracking.FirstOrDefault(whereExpression);
	}

	/// <summary>
	/// Returns first entity by condition as no tracking
	/// </summary>
	public Task<TEntity?> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
	{
		return SetAsNoTracking.FirstOrDefaultAsync(whereExpression, cancellationToken);
	}

	/// <summary>
	/// Returns first entity by condition as no tracking
	/// </summary>
	public TEntity? FirstOrDefault<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true)
	{
		// Ordering is applied before FirstOrDefault so the row returned is deterministic for a
		// unique order key.
		var entities = SetAsNoTracking.Where(whereExpression);
		entities = isAsc
			? entities.OrderBy(orderByExpression)
			: entities.OrderByDescending(orderByExpression);
		return entities.FirstOrDefault();
	}

	/// <summary>
	/// Returns first entity by condition as no tracking
	/// </summary>
	public async Task<TEntity?> FirstOrDefaultAsync<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true, CancellationToken cancellationToken = default)
	{
		var entities = SetAsNoTracking.Where(whereExpression);
		entities = isAsc
			? entities.OrderBy(orderByExpression)
			: entities.OrderByDescending(orderByExpression);
		return await entities.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Returns entities by condition as no tracking
	/// </summary>
	public List<TEntity> ToList(Expression<Func<TEntity, bool>> whereExpression)
	{
		return SetAsNoTracking.Where(whereExpression).ToList();
	}

	/// <summary>
	/// Returns entities by condition as no tracking
	/// </summary>
	public Task<List<TEntity>> ToListAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
	{
		return SetAsNoTracking.Where(whereExpression).ToListAsync(cancellationToken);
	}

	/// <summary>
	/// Returns entities by condition as no tracking
	/// </summary>
	public List<TEntity> ToList<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, int count, bool isAsc = true)
	{
		var entities = SetAsNoTracking.Where(whereExpression);
		entities = isAsc
			? entities.OrderBy(orderByExpression)
			: entities.OrderByDescending(orderByExpression);
		// Take is applied after ordering, so count picks the first rows in that order; count 0
		// returns an empty list.
		return entities.Take(count).ToList();
	}

	/// <summary>
	/// Returns entities by condition as no tracking
	/// </summary>
	public async Task<List<TEntity>> ToListAsync<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, int count, bool isAsc = true, CancellationToken cancellationToken = default)
	{
		var entities = SetAsNoTracking.Where(whereExpression);
		entities = isAsc
			? entities.OrderBy(orderByExpression)
			: entities.OrderByDescending(orderByExpression);

		return await entities.Take(count).ToListAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Returns entities using paged result by predicate
	/// </summary>
	public IPagedListResult<TEntity> Paged<TProperty>(
		int pageNumber,
		int pageSize,
		Expression<Func<TEntity, bool>> whereExpression,
		Expression<Func<TEntity, TProperty>> orderByExpression,
		bool isAsc = true)
	{
		var entities = SetAsNoTracking.Where(whereExpression);
		entities = isAsc
			? entities.OrderBy(orderByExpression)
			: entities.OrderByDescending(orderByExpression);
		// Paging relies on the ordering given here; an order key that is not unique can repeat or
		// skip rows across pages.
		return entities.ToPaged(pageNumber, pageSize);
	}

	/// <summary>
	/// Returns entities using paged result by predicate
	/// </summary>
	public Task<IPagedListResult<TEntity>> PagedAsync<TProperty>(
		int pageNumber,
		int pageSize,
		Expression<Func<TEntity, bool>> whereExpression,
		Expression<Func<TEntity, TProperty>> orderByExpression,
		bool isAsc = true,
		CancellationToken cancellationToken = default)
	{
		var entities = SetAsNoTracking.Where(whereExpression);
		entities = isAsc
			? entities.OrderBy(orderByExpression)
			: entities.OrderByDescending(orderByExpression);
		return entities.ToPagedAsync(pageNumber, pageSize, cancellationToken);
	}

	#endregion
}
