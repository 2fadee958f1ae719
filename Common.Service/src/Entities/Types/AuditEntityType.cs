/*
 * Maps the shared audit columns of any audit entity: Id as the string key, plus snake_case column
 * names with explicit store types. Derived configurations override Configure and call this one
 * first.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
namespace Common.Service.Entities.Types;

/// <summary>
/// 审计实体类型配置, 各实体类型先调用它
/// </summary>
public class AuditEntityType<T> : IEntityTypeConfiguration<T> where T : AuditEntity
{
    // 配置
    public virtual void Configure(EntityTypeBuilder<T> builder)
    {
        // 主键
        builder.HasKey(e => e.Id);
        // 属性
        builder.Property(e => e.Id).HasColumnType("varchar(50)").HasColumnName("id");
        builder.Property(e => e.IsEnable).HasColumnType("bool").HasColumnName("is_enable");
        builder.Property(e => e.SortNumber).HasColumnType("int4").HasColumnName("sort_number");
        // The text type gives Remark and Extend no length limit, unlike the varchar(50) key and
        // user columns.
        builder.Property(e => e.Remark).HasColumnType("text").HasColumnName("remark");
        builder.Property(e => e.Extend).HasColumnType("text").HasColumnName("extend");
        // AuditInterceptor fills CreateAt and CreateBy on insert and keeps them out of later
        // updates.
        builder.Property(e => e.CreateAt).HasColumnType("timestamp").HasColumnName("create_at");
        builder.Property(e => e.CreateBy).HasColumnType("varchar(50)").HasColumnName("create_by");
        builder.Property(e => e.UpdateAt).HasColumnType("timestamp").HasColumnName("update_at");
        builder.Property(e => e.UpdateBy).HasColumnType("varchar(50)").HasColumnName("update_by");
    }
}
