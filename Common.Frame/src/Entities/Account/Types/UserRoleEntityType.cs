/*
 * Maps account_user_role, which assigns roles to users through required user_id and role_id
 * columns, each linked to its entity.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Common.Service.Entities.Types;
namespace Common.Frame.Entities.Account.Types;

/// <summary>
/// 账户用户角色关系实体类型配置
/// </summary>
public class UserRoleEntityType : AuditEntityType<UserRoleEntity>
{
    // 配置
    public override void Configure(EntityTypeBuilder<UserRoleEntity> builder)
    {
        // 父类配置
        base.Configure(builder);
        // 表名
        builder.ToTable("account_user_role");
        // 属性
        builder.Property(e => e.UserId).HasColumnType("varchar(50)").HasColumnName("user_id").IsRequired();
        builder.Property(e => e.RoleId).HasColumnType("varchar(50)").HasColumnName("role_id").IsRequired();

        // 导航
        builder.HasOne(e => e.User).WithMany(e => e.UserRoles).HasForeignKey(e => e.UserId).OnDelete(DeleteBehavior.Cascade);
        // Cascade delete on both keys means that removing a user or a role also removes every
        // assignment row that references it.
        builder.HasOne(e => e.Role).WithMany(e => e.UserRoles).HasForeignKey(e => e.RoleId).OnDelete(DeleteBehavior.Cascade);
    }
}
