/*
 * Maps account_role_permission, the join table that links roles to permissions many-to-many. Each
 * row holds a required role_id and a required permission_id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Common.Service.Entities.Types;
namespace Common.Frame.Entities.Account.Types;


/// <summary>
/// 账户角色权限关系实体类型配置
/// </summary>
public class RolePermissionEntityType : AuditEntityType<RolePermissionEntity>
{
    // 配置
    public override void Configure(EntityTypeBuilder<RolePermissionEntity> builder)
    {
        // 父类配置
        base.Configure(builder);
        // 表名
        builder.ToTable("account_role_permission");
        // 属性
        builder.Property(e => e.RoleId).HasColumnType("varchar(50)").HasColumnName("role_id").IsRequired();
        builder.Property(e => e.PermissionId).HasColumnType("varchar(50)").HasColumnName("permission_id").IsRequired();

        // 导航
        builder.HasOne(e => e.Role).WithMany(e => e.RolePermissions).HasForeignKey(e => e.RoleId).OnDelete(DeleteBehavior.Cascade);
        // Deleting either the role or the permission also deletes the rows that link it, so no
        // link outlives either of its ends.
        builder.HasOne(e => e.Permission).WithMany(e => e.RolePermissions).HasForeignKey(e => e.PermissionId).OnDelete(DeleteBehavior.Cascade);
    }
}
