/*
 * Maps account_user_org, the join table between users and organizations, whose rows hold a
 * required user_id and a required org_id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Common.Service.Entities.Types;
namespace Common.Frame.Entities.Account.Types;


/// <summary>
/// 账户用户组织关系实体类型配置
/// </summary>
public class UserOrgEntityType : AuditEntityType<UserOrgEntity>
{
    // 配置
    public override void Configure(EntityTypeBuilder<UserOrgEntity> builder)
    {
        // 父类配置
        base.Configure(builder);
        // 表名
        builder.ToTable("account_user_org");
        // 属性
        builder.Property(e => e.UserId).HasColumnType("varchar(50)").HasColumnName("user_id").IsRequired();
        builder.Property(e => e.OrgId).HasColumnType("varchar(50)").HasColumnName("org_id").IsRequired();

        // 导航
        builder.HasOne(e => e.User).WithMany(e => e.UserOrgs).HasForeignKey(e => e.UserId).OnDelete(DeleteBehavior.Cascade);
        // Deleting a user or an organization also deletes its membership rows. The organization's
        // own parent link is set up in the organization mapping and is unaffected by this.
        builder.HasOne(e => e.Org).WithMany(e => e.UserOrgs).HasForeignKey(e => e.OrgId).OnDelete(DeleteBehavior.Cascade);
    }
}
