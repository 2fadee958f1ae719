/*
 * Builds one service provider for the Frame test collection. Register adds the scoped account,
 * frame and trace services and the validators, then drives ServiceExtension's private AddDatabase,
 * AddCache, AddEventBus and AddCronTask steps through reflection, passing each the matching part
 * of a FrameOption. Register also writes the option into the static ServiceExtension.FrameOption.
 * Reseed sets that static again before UseFrameDatabase seeds the SQLite file in the fixture's
 * temporary folder. Tests take their scopes from this shared provider.
 */
using System.Reflection;
using Common.Frame.Contexts;
using Common.Frame.Extensions;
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
using FluentValidation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using DatabaseProvider = Common.Frame.Enums.Database.Provider;

namespace Common.Tests.Frame;

/// <summary>
/// Frame tests share ServiceExtension.FrameOption, so they run one at a time.
/// </summary>
[CollectionDefinition("Frame")]
public class FrameCollection : ICollectionFixture<FrameFixture>;

/// <summary>
/// Starts the frame behind the licence check, as AddFrame does after it, on a SQLite file.
/// </summary>
public sealed class FrameFixture : IDisposable
{
    /// <summary>
    /// Each fixture gets a new temporary directory, and Dispose deletes it recursively. Tests also
    /// put their own extra database files here.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("frame").FullName;

    /// <summary>
    /// IsResetData must be true for UseFrameDatabase to seed; a test shows the call does nothing
    /// once it is false. Only the database and cache options are set here, so Register passes the
    /// event bus and cron options with their defaults.
    /// </summary>
    public static FrameOption SqliteOption(string file) => new()
    {
        Database = new DatabaseOption { IsEnable = true, Provider = DatabaseProvider.Sqlite, ConnectionString = $"Data Source={file};Cache=Shared", IsResetData = true },
        Cache = new CacheOption { IsEnable = true, Provider = Common.Frame.Enums.Cache.Provider.Memory },
    };

    /// <summary>Invokes one of AddFrame's private Add* steps, as AddFrame calls it after its check.</summary>
    public static void Invoke(string name, params object?[] arguments)
    {
        // Looks the private static step up by name only, so the arguments must match its parameter
        // list in order, as Register passes them.
        var method = typeof(ServiceExtension).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
        try
        {
            method.Invoke(null, arguments);
        }
        catch (TargetInvocationException exception)
        {
            // Reflection wraps whatever the step throws. Rethrowing the inner exception lets tests
            // assert on the real type, such as ArgumentOutOfRangeException for an unknown
            // provider.
            throw exception.InnerException!;
        }
    }

    /// <summary>What AddFrame registers after its licence check, with the option given.</summary>
    public static IServiceCollection Register(FrameOption option, IServiceCollection? services = null)
    {
        // A caller may pass its own collection, such as a host builder's, so the registrations
        // land there.
        services ??= new ServiceCollection();
        services.AddLogging();
        // Set before the Add steps so they see this option. It stays set after Register returns,
        // which is why these tests share one serial collection.
        ServiceExtension.FrameOption = option;
        services.AddScoped<IUserService, UserService>();
        services.AddScoped<IRoleService, RoleService>();
        services.AddScoped<IOrgService, OrgService>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<INoticeService, NoticeService>();
        services.AddScoped<IConfigService, ConfigService>();
        services.AddScoped<IDictService, DictService>();
        services.AddScoped<IDictItemService, DictItemService>();
        services.AddScoped<IUserActionService, UserActionService>();
        services.AddScoped<IDataAuditService, DataAuditService>();
        services.AddScoped<IDataService, DataService>();
        services.AddValidatorsFromAssemblies(AppDomain.CurrentDomain.GetAssemblies());
        // The generic AuditDtoValidator has to be closed over AuditDto and registered explicitly,
        // on top of the assembly scan.
        services.AddScoped<IValidator<AuditDto>, AuditDtoValidator<AuditDto>>();
        Invoke("AddDatabase", services, option.Database);
        Invoke("AddCache", services, option.Cache);
        Invoke("AddEventBus", services, option.EventBus);
        // AddCronTask also takes a configuration, and an empty one is enough here.
        Invoke("AddCronTask", services, option.CronTask, new ConfigurationBuilder().Build());
        return services;
    }

    public ServiceProvider Provider { get; }

    public FrameFixture()
    {
        Provider = Register(SqliteOption(Path.Combine(Folder, "frame.db"))).BuildServiceProvider();
        Reseed();
    }

    /// <summary>Seeds the database anew through UseFrameDatabase.</summary>
    public void Reseed()
    {
        // Tests replace or change the static option, and one turns IsResetData off, so every
        // reseed first restores a fresh SQLite option pointing at the same file.
        ServiceExtension.FrameOption = SqliteOption(Path.Combine(Folder, "frame.db"));
        using var scope = Provider.CreateScope();
        scope.UseFrameDatabase();
    }

    public IServiceScope Scope() => Provider.CreateScope();

    public void Dispose()
    {
        Provider.Dispose();
        // Clears the pooled SQLite connections so the database file is released before the folder
        // is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
