// Stand-in for EFCore.BulkExtensions (not served here): BulkInsertOrUpdateAsync upserts the given
// entities by primary key through EF Core's change tracker, then stops tracking them.
using Microsoft.EntityFrameworkCore;

namespace EFCore.BulkExtensions;

public static class DbContextBulkExtensions
{
    public static async Task BulkInsertOrUpdateAsync<T>(this DbContext context, IList<T> entities, CancellationToken cancellationToken = default) where T : class
    {
        var key = context.Model.FindEntityType(typeof(T))?.FindPrimaryKey()
            ?? throw new InvalidOperationException($"Entity type '{typeof(T).Name}' has no primary key.");
        var written = new List<object>();
        foreach (var entity in entities)
        {
            var keyValues = key.Properties.Select(p => context.Entry(entity).Property(p.Name).CurrentValue).ToArray();
            var existing = await context.FindAsync(typeof(T), keyValues, cancellationToken).ConfigureAwait(false);
            if (existing == null)
            {
                context.Add(entity);
                written.Add(entity);
            }
            else
            {
                context.Entry(existing).CurrentValues.SetValues(entity);
                written.Add(existing);
            }
        }

        // Saves through SaveChangesAsync, so SaveChanges interceptors run; EFCore.BulkExtensions
        // writes with bulk SQL outside the change tracker, where they do not run.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var entity in written)
            context.Entry(entity).State = EntityState.Detached;
    }
}
