/*
 * Maps RoleEntity to the account_role table with a required code and an optional name, each up to
 * 50 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Common.Service.Entities.Types;
namespace Common.Frame.Entities.Account.Types;


/// <summary>
/// 账户角色关系实体类型配置
/// </summary>
public class RoleEntityType : AuditEntityType<RoleEntity>
{
    // 配置
    public override void Configure(EntityTypeBuilder<RoleEntity> builder)
    {
        // 父类配置
        base.Configure(builder);
        // 表名
        builder.ToTable("account_role");
        // 属性
        builder.Property(e => e.Code).HasColumnType("varchar(50)").HasColumnName("code").IsRequired();
        // Roles have no parent link; the unique index on code below is what rejects duplicate
        // codes on save.
        builder.Property(e => e.Name).HasColumnType("varchar(50)").HasColumnName("name");

        // 索引
        builder.HasIndex(e => e.Code).IsUnique();
    }
}
