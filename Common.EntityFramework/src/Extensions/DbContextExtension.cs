using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Common.EntityFramework.Utility;
using Common.NETCore.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Common.EntityFramework.Extensions;

/// <summary>
/// DbContext extensions for keys and partial updates
/// </summary>
public static class DbContextExtension
{
	/// <summary>
	/// Primary key of the entity type
	/// </summary>
	public static IKey GetPrimaryKey<TEntity>(this DbContext dbContext) where TEntity : class
		=> dbContext.Model.FindEntityType(typeof(TEntity))?.FindPrimaryKey()
			?? throw new InvalidOperationException($"Entity type '{typeof(TEntity).FullName}' has no primary key.");

	/// <summary>
	/// Predicate matching one key: every key part equal, in key order
	/// </summary>
	public static Expression<Func<TEntity, bool>> BuildKeyPredicate<TEntity>(this DbContext dbContext, object[] keyValues) where TEntity : class
		=> dbContext.BuildKeyPredicate<TEntity>([keyValues]);

	/// <summary>
	/// Predicate matching any of the keys
	/// </summary>
	public static Expression<Func<TEntity, bool>> BuildKeyPredicate<TEntity>(this DbContext dbContext, IReadOnlyList<object[]> keyValues) where TEntity : class
	{
		var properties = dbContext.GetPrimaryKey<TEntity>().Properties;
		var entity = Expression.Parameter(typeof(TEntity), "entity");
		Expression? body = null;
		foreach (var values in keyValues)
		{
			if (values.Length != properties.Count)
				throw new ArgumentException($"Entity type '{typeof(TEntity).Name}' has {properties.Count} key part(s), {values.Length} value(s) given.", nameof(keyValues));

			Expression? match = null;
			for (var i = 0; i < properties.Count; i++)
			{
				var type = properties[i].ClrType;
				var member = Expression.Call(Build.EfPropertyMethod.MakeGenericMethod(type), entity, Expression.Constant(properties[i].Name));
				// The value sits in a box, so EF sends it as a parameter rather than a literal.
				var box = Activator.CreateInstance(typeof(StrongBox<>).MakeGenericType(type), Build.EnsureValueAssignable(values[i], type))!;
				var equal = Expression.Equal(member, Expression.Field(Expression.Constant(box), nameof(StrongBox<object>.Value)));
				match = match == null ? equal : Expression.AndAlso(match, equal);
			}

			body = body == null ? match : Expression.OrElse(body, match!);
		}

		return Expression.Lambda<Func<TEntity, bool>>(body ?? Expression.Constant(false), entity);
	}

	/// <summary>
	/// Attaches the entity and marks only the named properties modified
	/// </summary>
	public static void Update<TEntity>(this DbContext dbContext, TEntity entity, string[] propertyNames) where TEntity : class
	{
		var entry = Attach(dbContext, entity);
		foreach (var propertyName in propertyNames)
			entry.Property(propertyName).IsModified = true;
	}

	/// <summary>
	/// Attaches the entity and marks only the selected properties modified
	/// </summary>
	public static void Update<TEntity>(this DbContext dbContext, TEntity entity, Expression<Func<TEntity, object>>[] propertyExpressions) where TEntity : class
		=> dbContext.Update(entity, propertyExpressions.Select(e => e.GetMemberName()).ToArray());

	/// <summary>
	/// Attaches the entity, sets the values and marks only those properties modified
	/// </summary>
	public static void Update<TEntity>(this DbContext dbContext, TEntity entity, (string propertyName, object? value)[] keyValues) where TEntity : class
	{
		var entry = Attach(dbContext, entity);
		foreach (var (propertyName, value) in keyValues)
		{
			var property = entry.Property(propertyName);
			property.CurrentValue = Build.EnsureValueAssignable(value, property.Metadata.ClrType);
			property.IsModified = true;
		}
	}

	/// <summary>
	/// Attaches the entity, sets the values and marks only those properties modified
	/// </summary>
	public static void Update<TEntity>(this DbContext dbContext, TEntity entity, (Expression<Func<TEntity, object>>, object?)[] propertyExpressions) where TEntity : class
		=> dbContext.Update(entity, propertyExpressions.Select(e => (e.Item1.GetMemberName(), e.Item2)).ToArray());

	/// <summary>
	/// Attaches the entity and marks every property but the named ones modified
	/// </summary>
	public static void UpdateWithout<TEntity>(this DbContext dbContext, TEntity entity, string[] propertyNames) where TEntity : class
	{
		var entry = Attach(dbContext, entity);
		entry.State = EntityState.Modified;
		foreach (var propertyName in propertyNames)
			entry.Property(propertyName).IsModified = false;
	}

	/// <summary>
	/// Attaches the entity and marks every property but the selected ones modified
	/// </summary>
	public static void UpdateWithout<TEntity>(this DbContext dbContext, TEntity entity, Expression<Func<TEntity, object>>[] propertyExpressions) where TEntity : class
		=> dbContext.UpdateWithout(entity, propertyExpressions.Select(e => e.GetMemberName()).ToArray());

	private static EntityEntry<TEntity> Attach<TEntity>(DbContext dbContext, TEntity entity) where TEntity : class
	{
		var entry = dbContext.Entry(entity);
		if (entry.State == EntityState.Detached)
			entry.State = EntityState.Unchanged;
		return entry;
	}
}
