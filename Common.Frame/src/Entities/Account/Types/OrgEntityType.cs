/*
 * Maps OrgEntity to the account_org table as a tree. parent_id links each organization to an
 * optional parent, and deleting a parent sets its children's parent_id to null rather than
 * deleting them. Code is required and unique.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Common.Service.Entities.Types;
namespace Common.Frame.Entities.Account.Types;


/// <summary>
/// 账户组织关系实体类型配置
/// </summary>
public class OrgEntityType : AuditEntityType<OrgEntity>
{
    // 配置
    public override void Configure(EntityTypeBuilder<OrgEntity> builder)
    {
        // 父类配置
        base.Configure(builder);
        // 表名
        builder.ToTable("account_org");
        // 属性
        builder.Property(e => e.ParentId).HasColumnType("varchar(50)").HasColumnName("parent_id");
        builder.Property(e => e.Code).HasColumnType("varchar(50)").HasColumnName("code").IsRequired();
        builder.Property(e => e.Name).HasColumnType("varchar(50)").HasColumnName("name");

        // 导航
        builder.HasOne(e => e.Parent).WithMany(e => e.Childrens).HasForeignKey(e => e.ParentId).OnDelete(DeleteBehavior.SetNull);

        // 索引
        builder.HasIndex(e => e.ParentId);
        // The database rejects a second organization with the same code when it is saved.
        builder.HasIndex(e => e.Code).IsUnique();
    }
}
