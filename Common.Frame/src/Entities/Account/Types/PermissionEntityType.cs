/*
 * Maps PermissionEntity to account_permission as a tree. parent_id is optional, deleting a parent
 * sets its children's parent_id to null, and code must be unique.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Common.Service.Entities.Types;
namespace Common.Frame.Entities.Account.Types;


/// <summary>
/// 账户权限关系实体类型配置
/// </summary>
public class PermissionEntityType : AuditEntityType<PermissionEntity>
{
    // 配置
    public override void Configure(EntityTypeBuilder<PermissionEntity> builder)
    {
        // 父类配置
        base.Configure(builder);
        // 表名
        builder.ToTable("account_permission");
        // 属性
        builder.Property(e => e.ParentId).HasColumnType("varchar(50)").HasColumnName("parent_id");
        // Type and Code are the only required columns; every other string column here is nullable
        // and holds at most 50 characters.
        builder.Property(e => e.Type).HasColumnType("varchar(50)").HasColumnName("type").IsRequired();
        builder.Property(e => e.Code).HasColumnType("varchar(50)").HasColumnName("code").IsRequired();
        builder.Property(e => e.Name).HasColumnType("varchar(50)").HasColumnName("name");
        builder.Property(e => e.Icon).HasColumnType("varchar(50)").HasColumnName("icon");
        builder.Property(e => e.Method).HasColumnType("varchar(50)").HasColumnName("method");
        builder.Property(e => e.Target).HasColumnType("varchar(50)").HasColumnName("target");
        // Address has the same 50-character limit, so longer values do not fit the column.
        builder.Property(e => e.Address).HasColumnType("varchar(50)").HasColumnName("address");

        // 导航
        builder.HasOne(e => e.Parent).WithMany(e => e.Childrens).HasForeignKey(e => e.ParentId).OnDelete(DeleteBehavior.SetNull);

        // 索引
        builder.HasIndex(e => e.ParentId);
        // The index does not include Type, so two permissions of different types still cannot
        // share a code.
        builder.HasIndex(e => e.Code).IsUnique();
    }
}
