using Common.EntityFramework.Services;
using Common.EntityFramework.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Common.EntityFramework.Extensions;

/// <summary>
/// Repository extensions
/// </summary>
public static class RepositoryExtension
{
	/// <summary>
	/// Entity set of the repository, named by its entity type
	/// </summary>
	public static DbSet<TEntity> Set<TEntity>(this IRepository<Context, TEntity> repository) where TEntity : class
		=> repository.DbContext.Set<TEntity>();

	/// <summary>
	/// Entity set of the repository
	/// </summary>
	public static DbSet<TEntity> Set<TDbContext, TEntity>(this IRepository<TDbContext, TEntity> repository)
		where TDbContext : Context
		where TEntity : class
		=> repository.DbContext.Set<TEntity>();

	/// <summary>
	/// Registers IRepository&lt;,&gt; as Repository&lt;,&gt;, scoped
	/// </summary>
	public static IServiceCollection AddEFRepository(this IServiceCollection services)
		=> services.AddScoped(typeof(IRepository<,>), typeof(Repository<,>));
}
