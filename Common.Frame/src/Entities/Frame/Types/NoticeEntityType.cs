/*
 * Maps notices and per-user notice records to frame_notice and frame_user_notice using PostgreSQL
 * column types. Each notice belongs to one creating user, and each user-notice row joins one user
 * to one notice, holding read state and read time. All three relationships are set to cascade, so
 * deleting a user removes their notices and user-notice rows, and deleting a notice removes its
 * user-notice rows.
 */
using Common.Frame.Entities.Account;
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;

namespace Common.Frame.Entities.Frame.Types
{
    public class NoticeEntityType : AuditEntityType<NoticeEntity>
    {
        public override void Configure(EntityTypeBuilder<NoticeEntity> builder)
        {
            base.Configure(builder);

            builder.ToTable("frame_notice");

            builder.Property(e => e.UserId).HasColumnName("user_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Title).HasColumnName("title").HasColumnType("varchar(100)").IsRequired();
            builder.Property(e => e.Content).HasColumnName("content").HasColumnType("text");
            builder.Property(e => e.Type).HasColumnName("type").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Level).HasColumnName("level").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.State).HasColumnName("state").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Target).HasColumnName("target").HasColumnType("varchar(50)").IsRequired();
            // TargetUsers is a string array stored as one jsonb value, so the receiving users live
            // inside the notice row rather than in a separate table.
            builder.Property(e => e.TargetUsers).HasColumnName("target_users").HasColumnType("jsonb");
            // timestamp is the PostgreSQL type without time zone.
            builder.Property(e => e.PublishTime).HasColumnName("publish_time").HasColumnType("timestamp");
            builder.Property(e => e.RevokeTime).HasColumnName("revoke_time").HasColumnType("timestamp");

            builder.HasOne(e => e.User).WithMany(e => e.Notices).HasForeignKey(e => e.UserId).OnDelete(DeleteBehavior.Cascade);

            builder.HasIndex(e => e.UserId);
            // CreateAt is inherited from AuditEntity; indexing it supports ordering or filtering
            // notices by creation time.
            builder.HasIndex(e => e.CreateAt);
        }
    }

    public class UserNoticeEntityType : AuditEntityType<UserNoticeEntity>
    {
        public override void Configure(EntityTypeBuilder<UserNoticeEntity> builder)
        {
            base.Configure(builder);

            builder.ToTable("frame_user_notice");

            builder.Property(e => e.UserId).HasColumnName("user_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.NoticeId).HasColumnName("notice_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.IsRead).HasColumnName("is_read").HasColumnType("bool");
            builder.Property(e => e.ReadTime).HasColumnName("read_time").HasColumnType("timestamp");

            builder.HasOne(e => e.User).WithMany(e => e.UserNotices).HasForeignKey(e => e.UserId).OnDelete(DeleteBehavior.Cascade);
            // Both foreign keys are required, so a user-notice row cannot exist without its user
            // and its notice.
            builder.HasOne(e => e.Notice).WithMany(e => e.UserNotices).HasForeignKey(e => e.NoticeId).OnDelete(DeleteBehavior.Cascade);
        }
    }
}
