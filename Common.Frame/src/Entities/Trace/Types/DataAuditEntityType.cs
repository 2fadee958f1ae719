/*
 * Maps data audit records to the trace_data_audit table, storing the table name and entity state
 * as required varchar(50) columns and the before and after values and the action as text.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Common.Frame.Entities.Trace.Types
{
    public class DataAuditEntityType : AuditEntityType<DataAuditEntity>
    {
        public override void Configure(EntityTypeBuilder<DataAuditEntity> builder)
        {
            base.Configure(builder);

            builder.ToTable("trace_data_audit");

            builder.Property(e => e.TableName).HasColumnName("table_name").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.EntityState).HasColumnName("entity_state").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.OriginalValue).HasColumnName("original_value").HasColumnType("text");
            builder.Property(e => e.CurrentValue).HasColumnName("current_value").HasColumnType("text");
            builder.Property(e => e.CurrentAction).HasColumnName("current_action").HasColumnType("text");

            // No foreign keys are declared, so audit rows stand alone; the index on the inherited
            // CreateAt column supports querying them by time.
            builder.HasIndex(e => e.CreateAt);
        }
    }
}
