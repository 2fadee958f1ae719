/*
 * Maps UserEntity to the account_user table, setting a column name and database type for each
 * profile field. Username is the only required column and has a unique index, so duplicate
 * usernames fail on save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Common.Service.Entities.Types;
namespace Common.Frame.Entities.Account.Types;


/// <summary>
/// 账户用户关系实体类型配置
/// </summary>
public class UserEntityType : AuditEntityType<UserEntity>
{
    // 配置
    public override void Configure(EntityTypeBuilder<UserEntity> builder)
    {
        // 父类配置
        base.Configure(builder);
        // 表名
        builder.ToTable("account_user");
        // 属性
        builder.Property(e => e.Username).HasColumnType("varchar(50)").HasColumnName("username").IsRequired();
        // Password gets a 200-character column, while the other text columns here allow 50.
        builder.Property(e => e.Password).HasColumnType("varchar(200)").HasColumnName("password");
        // Name, Nick, Gender, Phone, Mail and Avatar are all optional.
        builder.Property(e => e.Name).HasColumnType("varchar(50)").HasColumnName("name");
        builder.Property(e => e.Nick).HasColumnType("varchar(50)").HasColumnName("nick");
        builder.Property(e => e.Gender).HasColumnType("varchar(50)").HasColumnName("gender");
        // The timestamp, bool and varchar type names are passed to the database exactly as
        // written, so the provider must accept them.
        builder.Property(e => e.Birthday).HasColumnType("timestamp").HasColumnName("birthday");
        builder.Property(e => e.Phone).HasColumnType("varchar(50)").HasColumnName("phone");
        builder.Property(e => e.Mail).HasColumnType("varchar(50)").HasColumnName("mail");
        builder.Property(e => e.Avatar).HasColumnType("varchar(50)").HasColumnName("avatar");
        builder.Property(e => e.IsOnline).HasColumnType("bool").HasColumnName("is_online");
        builder.Property(e => e.IsSystem).HasColumnType("bool").HasColumnName("is_system");

        // 索引
        builder.HasIndex(e => e.Username).IsUnique();
    }
}
