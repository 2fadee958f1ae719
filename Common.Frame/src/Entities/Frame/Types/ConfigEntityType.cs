/*
 * Maps configuration key/value pairs to the frame_config table, with the key a required
 * varchar(50) column and the value unbounded text.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Common.Frame.Entities.Frame.Types
{
    public class ConfigEntityType : AuditEntityType<ConfigEntity>
    {
        public override void Configure(EntityTypeBuilder<ConfigEntity> builder)
        {
            base.Configure(builder);

            builder.ToTable("frame_config");

            builder.Property(e => e.Key).HasColumnName("key").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Value).HasColumnName("value").HasColumnType("text");

            // The unique index makes the database reject a second row with a key that already
            // exists.
            builder.HasIndex(e => e.Key).IsUnique();
        }
    }
}
