/*
 * Entity Framework context that exposes user-notice records and builds its model from entity
 * configurations found in every assembly loaded into the current application domain. After those
 * configurations, the audit base context adds its own model setup. The service provider passed to
 * the constructor is kept on the instance for later use.
 */
using Common.Frame.Entities.Frame;
using Common.Service.Contexts;
using Microsoft.EntityFrameworkCore;
using System;

namespace Common.Frame.Contexts
{
    /// <summary>
    /// FrameContext
    /// </summary>
    public class FrameContext : AuditContext
    {

        /// <summary>
        /// ServiceProvider
        /// </summary>
        public IServiceProvider ServiceProvider { get; }

        /// <summary>
        /// 通知读者
        /// </summary>
        public DbSet<UserNoticeEntity> NoticeUsers => Set<UserNoticeEntity>();

        /// <summary>
        /// FrameContext
        /// </summary>
        /// <param name="options"></param>
        /// <param name="serviceProvider"></param>
        public FrameContext(DbContextOptions options, IServiceProvider serviceProvider) : base(options)
        {
            this.ServiceProvider = serviceProvider;
        }

        /// <summary>
        /// OnModelCreating
        /// </summary>
        /// <param name="builder"></param>
        protected override void OnModelCreating(ModelBuilder builder)
        {
            // GetAssemblies returns only assemblies already loaded, so a configuration class in an
            // assembly that is not yet loaded when the model is first built is not applied.
            foreach (var item in AppDomain.CurrentDomain.GetAssemblies())
            {
                builder.ApplyConfigurationsFromAssemblyExt(item);
            }

            // The base model setup runs after the scanned configurations have been applied.
            base.OnModelCreating(builder);

        }

    }
}
