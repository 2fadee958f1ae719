/*
 * Maps data dictionaries and their items to two tables, frame_dict and frame_dict_item, and links
 * each item to its dictionary through the dict_id foreign key.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Common.Frame.Entities.Frame.Types
{
    public class DictEntityType : AuditEntityType<DictEntity>
    {
        public override void Configure(EntityTypeBuilder<DictEntity> builder)
        {
            base.Configure(builder);

            builder.ToTable("frame_dict");

            builder.Property(e => e.Code).HasColumnName("code").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Name).HasColumnName("name").HasColumnType("varchar(50)");

            // Dictionary codes are unique across all dictionaries; item codes get no such index,
            // so one item code may repeat.
            builder.HasIndex(e => e.Code).IsUnique();
        }
    }

    public class DictItemEntityType : AuditEntityType<DictItemEntity>
    {
        public override void Configure(EntityTypeBuilder<DictItemEntity> builder)
        {
            base.Configure(builder);

            builder.ToTable("frame_dict_item");

            builder.Property(e => e.DictId).HasColumnName("dict_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Code).HasColumnName("code").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Name).HasColumnName("name").HasColumnType("varchar(50)");
            // int4 is the PostgreSQL four-byte integer, matching the C# int Value.
            builder.Property(e => e.Value).HasColumnName("value").HasColumnType("int4");
            builder.Property(e => e.Param).HasColumnName("param").HasColumnType("text");

            // One dictionary has many items, with DictId as the foreign key and DictItems as the
            // inverse navigation.
            builder.HasOne(e => e.Dict).WithMany(e => e.DictItems).HasForeignKey(e => e.DictId);

            // A non-unique index on dict_id supports fetching the items of one dictionary.
            builder.HasIndex(e => e.DictId);
        }
    }
}
