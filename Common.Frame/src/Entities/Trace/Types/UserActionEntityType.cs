/*
 * Maps per-request user action records to trace_user_action, each tied to one user by the required
 * user_id foreign key.
 */
using Common.Frame.Entities.Account;
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;

namespace Common.Frame.Entities.Trace.Types
{
    public class UserActionEntityType : AuditEntityType<UserActionEntity>
    {
        public override void Configure(EntityTypeBuilder<UserActionEntity> builder)
        {
            base.Configure(builder);

            builder.ToTable("trace_user_action");

            builder.Property(e => e.UserId).HasColumnName("user_id").HasColumnType("varchar(50)").IsRequired();
            // Controller is required, while the action and the other request details may be null.
            builder.Property(e => e.Controller).HasColumnName("controller").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Action).HasColumnName("action").HasColumnType("varchar(50)");
            builder.Property(e => e.Watch).HasColumnName("watch").HasColumnType("varchar(50)");
            builder.Property(e => e.RequestUrl).HasColumnName("request_url").HasColumnType("text");
            // Request URLs, tokens and user agents have no fixed length, so they are stored as
            // text rather than varchar(50).
            builder.Property(e => e.RequestToken).HasColumnName("request_token").HasColumnType("text");
            builder.Property(e => e.ResponseCode).HasColumnName("response_code").HasColumnType("varchar(50)");
            builder.Property(e => e.UserAgent).HasColumnName("user_agent").HasColumnType("text");
            builder.Property(e => e.IpAddress).HasColumnName("ip_address").HasColumnType("varchar(50)");

            // Deleting a user cascades to their action records; the inverse navigation is
            // UserEntity.UserActions.
            builder.HasOne(e => e.User).WithMany(e => e.UserActions).HasForeignKey(e => e.UserId).OnDelete(DeleteBehavior.Cascade);

            builder.HasIndex(e => e.UserId);
            // Separate indexes on user_id and the inherited CreateAt column support listing one
            // user's actions and querying actions by time.
            builder.HasIndex(e => e.CreateAt);
        }
    }
}
