/*
 * Hooks both the synchronous and the asynchronous SaveChanges paths, so each save stamps the
 * tracked audit entities, subclasses included, before EF Core writes them.
 */
using Common.Service.Entities;
using Common.Service.Utility;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Common.Service.Interceptors;

/// <summary>
/// Stamps audit rows before they are saved: an added row gets its create and update stamps, a
/// modified row its update stamps while its stored create stamps stay.
/// </summary>
public class AuditInterceptor : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Stamp(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Stamp(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private static void Stamp(DbContext? context)
    {
        if (context == null)
            return;

        // Read once per save, so every row stamped in one SaveChanges shares the same time and
        // user.
        var now = Audit.Now;
        var userId = Audit.UserId;
        foreach (var entry in context.ChangeTracker.Entries<AuditEntity>())
        {
            if (entry.State == EntityState.Added)
            {
                entry.Entity.CreateAt = now;
                entry.Entity.CreateBy = userId;
            }

            if (entry.State == EntityState.Modified)
            {
                // Marking them unmodified keeps CreateAt and CreateBy out of the UPDATE, so an
                // entity attached with blank create values cannot overwrite the stored ones.
                entry.Property(e => e.CreateAt).IsModified = false;
                entry.Property(e => e.CreateBy).IsModified = false;
            }

            // Added rows get update stamps too: a row inserted at time T has both CreateAt and
            // UpdateAt equal to T.
            if (entry.State is EntityState.Added or EntityState.Modified)
            {
                entry.Entity.UpdateAt = now;
                entry.Entity.UpdateBy = userId;
            }
        }
    }
}
