using Microsoft.EntityFrameworkCore;
namespace Common.Service.Contexts;

/// <summary>
/// 审计上下文
/// </summary>
public class AuditContext(DbContextOptions options) : BaseContext(options)
{
}
