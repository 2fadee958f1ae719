using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Entities.Trace;
using Common.NETCore.Extensions;
using Common.Service.Interceptors;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using System.Diagnostics;
using System.Reflection;

namespace Common.Frame.Interceptors
{
    /// <summary>
    /// 数据审计拦截器
    /// </summary>
    public class DataAuditInterceptor : SaveChangesInterceptor
    {
        // The runtime, EF Core and the framework's own assemblies, which stand between the caller and this interceptor.
        private static readonly Assembly[] FrameworkAssemblies = [typeof(object).Assembly, typeof(DbContext).Assembly, typeof(AuditInterceptor).Assembly, typeof(IRepository<,>).Assembly, typeof(DataAuditInterceptor).Assembly];

        /// <inheritdoc />
        public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
        {
            OnSavingChanges(eventData);
            return base.SavingChanges(eventData, result);
        }

        /// <inheritdoc />
        public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            OnSavingChanges(eventData);
            return base.SavingChangesAsync(eventData, result, cancellationToken);
        }

        #region 方法

        /// <summary>
        /// 保存改变
        /// </summary>
        /// <param name="eventData"></param>
        /// <exception cref="ArgumentNullException"></exception>
        private static void OnSavingChanges(DbContextEventData eventData)
        {
            // The interceptor needs the context to read the change tracker, so a missing one
            // throws.
            DbContext context = eventData.Context ?? throw new ArgumentNullException(nameof(eventData.Context));
            if (!context.ChangeTracker.AutoDetectChangesEnabled)
            {
                // Entries() reports stale states when automatic detection is off, so changes are
                // detected first to capture every edit.
                context.ChangeTracker.DetectChanges();
            }
            DateTime nowTime = DateTime.Now;
            List<DataAuditEntity> entities = [];
            foreach (EntityEntry entry in context.ChangeTracker.Entries())
            {
                if (entry.State is EntityState.Unchanged or EntityState.Detached)
                {
                    continue;
                }

                // Audit and action rows are skipped so saving them never produces audit rows about
                // themselves.
                if (entry.Entity is DataAuditEntity or UserActionEntity)
                {
                    continue;
                }

                DataAuditEntity dataAuditEntity = new()
                {
                    TableName = entry.Metadata.GetTableName() ?? string.Empty,
                    EntityState = Enum.GetName(entry.State) ?? string.Empty,
                    CurrentValue = entry.CurrentValues.ToObject().ToJson(),
                    IsEnable = true,
                    CreateAt = nowTime
                };

                // 修改
                if (entry.State == EntityState.Modified)
                {
                    // Only updates keep the old values, read from the stored row; added and deleted
                    // rows store just the current values.
                    dataAuditEntity.OriginalValue = entry.GetDatabaseValues()?.ToObject().ToJson();
                }

                entities.Add(dataAuditEntity);
            }
            // The audit rows join the same save, so they commit or fail together with the tracked
            // changes.
            if (entities.Count > 0)
            {
                // Records the name of the assembly whose code saved as the action source for every
                // row in this save, or the entry assembly's when an await has left no such caller on
                // the stack. The stack is walked only when there is a row to record.
                string? currentAction = (new StackTrace().GetFrames().Select(e => e.GetMethod()?.DeclaringType?.Assembly).FirstOrDefault(e => e != null && !FrameworkAssemblies.Contains(e)) ?? Assembly.GetEntryAssembly())?.ToString();
                entities.ForEach(e => e.CurrentAction = currentAction);
                context.Set<DataAuditEntity>().AddRange(entities);
            }
        }

        #endregion
    }
}
