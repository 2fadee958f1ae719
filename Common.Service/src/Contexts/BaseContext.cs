using Common.EntityFramework;
using Microsoft.EntityFrameworkCore;
namespace Common.Service.Contexts;

/// <summary>
/// 基础上下文
/// </summary>
public class BaseContext(DbContextOptions options) : Context(options)
{
}
