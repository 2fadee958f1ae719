// The one short example: a user's use of the framework behind the licence check, on SQLite in
// the example's own folder, then AddFrame as a host calls it, which the licence stand-in refuses.
using System.Reflection;
using Common.Frame.Extensions;
using Common.Frame.Models.Account;
using Common.Frame.Options;
using Common.Frame.Services.Account;
using Common.Frame.Services.Account.Interfaces;
using Common.Frame.Services.Cache;
using Common.Frame.Services.Cache.Interfaces;
using Common.Frame.Services.Frame;
using Common.Frame.Services.Frame.Interfaces;
using Common.Frame.Services.Trace;
using Common.Frame.Services.Trace.Interfaces;
using Common.Service.Dtos;
using Common.Service.Dtos.Validators;
using Common.Service.Pager.Models;
using FluentValidation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// Set first, because the Database and Cache objects on this static option are also handed to
// AddDatabase and AddCache in the loop below. The SQLite file example.db is opened relative to the
// working directory.
ServiceExtension.FrameOption = new FrameOption
{
    Database = new DatabaseOption { IsEnable = true, Provider = Common.Frame.Enums.Database.Provider.Sqlite, ConnectionString = "Data Source=example.db", IsResetData = true },
    Cache = new CacheOption { IsEnable = true, Provider = Common.Frame.Enums.Cache.Provider.Memory },
};

// What AddFrame registers after its licence check.
var services = new ServiceCollection().AddLogging(b => b.AddConsole().SetMinimumLevel(LogLevel.Error).AddFilter("Common", LogLevel.Information));
// Every service here is scoped, so each one is resolved from the scope created below. Assembly
// scanning registers closed validator types, so the generic AuditDtoValidator is added by hand,
// closed over AuditDto.
services.AddScoped<IUserService, UserService>().AddScoped<IRoleService, RoleService>().AddScoped<IOrgService, OrgService>()
    .AddScoped<IPermissionService, PermissionService>().AddScoped<INoticeService, NoticeService>().AddScoped<IConfigService, ConfigService>()
    .AddScoped<IDictService, DictService>().AddScoped<IDictItemService, DictItemService>().AddScoped<IUserActionService, UserActionService>()
    .AddScoped<IDataAuditService, DataAuditService>().AddScoped<IDataService, DataService>()
    .AddValidatorsFromAssemblies(AppDomain.CurrentDomain.GetAssemblies())
    .AddScoped<IValidator<AuditDto>, AuditDtoValidator<AuditDto>>();
// Finds the non-public static AddDatabase and AddCache by name and invokes each with (services,
// option); a renamed method fails at the null-forgiving !, and an exception thrown inside one
// arrives wrapped in TargetInvocationException.
foreach (var (step, option) in new (string, object)[] { ("AddDatabase", ServiceExtension.FrameOption.Database), ("AddCache", ServiceExtension.FrameOption.Cache) })
    typeof(ServiceExtension).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [services, option]);

// Both the provider and the scope are disposed at the end of this block, before AddFrame runs.
using (var provider = services.BuildServiceProvider())
using (var scope = provider.CreateScope())
{
    scope.UseFrameDatabase();
    // Indents two spaces per level: depth 1 prints at 2 spaces and its children at depth 2 print
    // at 4, recursing until a Children list is empty.
    void Print(List<Permission> tree, int depth)
    {
        foreach (var permission in tree)
        {
            Console.WriteLine($"{new string(' ', depth * 2)}{permission.Name} ({permission.Code})");
            Print(permission.Children, depth + 1);
        }
    }
    Console.WriteLine("Permission tree of Admin:");
    Print(await scope.ServiceProvider.GetRequiredService<IPermissionService>().GetTreeByUserIdAsync("Admin"), 1);
    // Asks for page 1 with 10 rows; PageCount comes from the returned page.
    var users = await scope.ServiceProvider.GetRequiredService<IUserService>().ToPageAsync("Root", new Page { Number = 1, Size = 10 });
    Console.WriteLine($"Users, page 1 of {users.PageCount}:");
    foreach (var user in users.Data)
        Console.WriteLine($"  {user.Username} {user.Name}");
}

// A host calls AddFrame with its activation code: the licence stand-in refuses it and the process ends.
services.AddFrame(new ConfigurationBuilder().Build(), "Example", "no-such-code");
// Prints only if AddFrame returns.
Console.WriteLine("not reached");
