using Microsoft.EntityFrameworkCore;

namespace Common.EntityFramework;

/// <summary>
/// Base of the contexts that repositories work on.
/// </summary>
/// <param name="options">EF options</param>
public class Context(DbContextOptions options) : DbContext(options)
{
}
