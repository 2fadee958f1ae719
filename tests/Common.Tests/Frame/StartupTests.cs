/*
 * Tests what the frame registers and starts with other providers: PostgreSQL and SQL Server
 * databases, a relative SQLite path, a Redis cache, CAP event bus storages and transports, and
 * Quartz cron stores. Each test builds its own provider or generic host through
 * FrameFixture.Register, which overwrites the static ServiceExtension.FrameOption. For that reason
 * Dispose reseeds the shared fixture, restoring its option and data for the next test. Tests that
 * use PostgreSQL or Redis need those servers reachable at the TestHosts addresses. Asynchronous
 * effects are awaited through captured log lines or static TaskCompletionSource probes, each
 * bounded by Wait.
 */
using Common.Frame.Contexts;
using Common.Frame.Dtos.Frame;
using Common.Frame.Entities.Account;
using Common.Frame.Entities.Frame;
using Common.Frame.Extensions;
using Common.Frame.Interceptors;
using Common.Frame.Options;
using Common.Frame.Services.Account.Interfaces;
using Common.Frame.Services.Cache.Interfaces;
using Common.Frame.Services.Frame.Interfaces;
using Common.Service.Interceptors;
using Common.Service.Pager.Helper;
using Common.Service.Pager.Models;
using DotNetCore.CAP;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quartz;
using Xunit;
using CronProvider = Common.Frame.Enums.CronTask.Provider;
using DatabaseProvider = Common.Frame.Enums.Database.Provider;
using StorageProvider = Common.Frame.Enums.EventBus.StorageProvider;
using TransportProvider = Common.Frame.Enums.EventBus.TransportProvider;

namespace Common.Tests.Frame;

[Collection("Frame")]
public sealed class StartupTests(FrameFixture fixture) : IDisposable
{
    /// <summary>
    /// Bounds every wait on a log line, CAP delivery or job run, so a missing server fails the test
    /// instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    public void Dispose() => fixture.Reseed();

    private static FrameOption Option(DatabaseProvider provider, string connectionString) => new()
    {
        Database = new DatabaseOption { IsEnable = true, Provider = provider, ConnectionString = connectionString, IsResetData = true },
        Cache = new CacheOption { IsEnable = true, Provider = Common.Frame.Enums.Cache.Provider.Memory },
    };

    /// <summary>
    /// Seeds in a scope that is disposed before returning, and the caller owns and disposes the
    /// provider.
    /// </summary>
    private static ServiceProvider Seeded(FrameOption option)
    {
        var provider = FrameFixture.Register(option).BuildServiceProvider();
        using var scope = provider.CreateScope();
        scope.UseFrameDatabase();
        return provider;
    }

    [Fact]
    public async Task PostgreSql_database_is_seeded_and_serves_notices()
    {
        using var provider = Seeded(Option(DatabaseProvider.PostgreSql, TestHosts.Postgres("common_frame")));
        using var scope = provider.CreateScope();
        var tree = await scope.ServiceProvider.GetRequiredService<IPermissionService>().GetTreeByUserIdAsync("Admin");
        // The admin's permission tree has three roots, in this order, matching the seed.
        Assert.Equal(["Account", "Frame", "Trace"], tree.Select(e => e.Code));
        var parameters = new List<object>();
        // SqlHelper appends the where value to parameters and adds an order clause. The query then
        // runs through FromSqlRaw with those parameters, so the generated SQL must be valid on
        // PostgreSQL.
        var sql = SqlHelper.ParserOrders(SqlHelper.ParserWheres("SELECT * FROM account_user", [new Where { Field = "username", Operator = WhereOperator.Equal, Value = "Admin" }], parameters), [new Order { Field = "name" }]);
        Assert.Equal("Admin", Assert.Single(scope.ServiceProvider.GetRequiredService<FrameContext>().Set<UserEntity>().FromSqlRaw(sql, [.. parameters]).AsEnumerable()).Id);

        var notices = scope.ServiceProvider.GetRequiredService<INoticeService>();
        var notice = new NoticeDto { UserId = "Admin", Title = "t", Type = "Default", Level = "Low", State = "Created", Target = "Range", TargetUsers = ["Admin"] };
        notices.Add(notice);
        // Publishing a Range notice for Admin puts it in Admin's inbox on this provider as well,
        // read with a default Page.
        Assert.Equal(1, await notices.PublishAsync([notice.Id]));
        Assert.Equal(notice.Id, Assert.Single((await notices.ReceiveGetPageAsync("Admin", new())).Data).Id);
    }

    [Fact]
    public void Sqlite_SqlServer_audit_and_unknown_database_options()
    {
        // A relative Data Source is expected to resolve under the application base directory,
        // where the test checks for the file and later deletes it.
        var file = Path.Combine(AppContext.BaseDirectory, "relative_frame.db");
        try
        {
            var logs = new ListLoggerProvider();
            var option = Option(DatabaseProvider.Sqlite, "Data Source=relative_frame.db");
            var services = new ServiceCollection().AddLogging(b => b.AddProvider(logs));
            using (var provider = FrameFixture.Register(option, services).BuildServiceProvider())
            {
                using (var scope = provider.CreateScope())
                    scope.UseFrameDatabase();
                Assert.True(File.Exists(file));
                provider.UseFrame();
                Assert.Contains(logs.Lines, e => e.Contains("PRAGMA synchronous = OFF;"));
                // With this option, AuditInterceptor is among the context interceptors and
                // DataAuditInterceptor is not.
                var interceptors = provider.GetRequiredService<DbContextOptions<FrameContext>>().FindExtension<CoreOptionsExtension>()!.Interceptors!;
                Assert.Contains(interceptors, e => e is AuditInterceptor);
                Assert.DoesNotContain(interceptors, e => e is DataAuditInterceptor);
            }
        }
        finally
        {
            // Pooled connections are cleared first, since one may still hold the file open.
            SqliteConnection.ClearAllPools();
            File.Delete(file);
        }

        // Only the options are resolved, so no SQL Server has to be running.
        using (var sqlServer = FrameFixture.Register(Option(DatabaseProvider.SqlServer, "Server=127.0.0.1;Database=frame;User Id=sa;Password=p;TrustServerCertificate=true")).BuildServiceProvider())
            Assert.NotNull(sqlServer.GetRequiredService<DbContextOptions<FrameContext>>().FindExtension<SqlServerOptionsExtension>());

        // An unknown database provider fails only when the options are resolved. Unknown cache and
        // storage providers fail inside Register, through the exception that Invoke rethrows from
        // the Add step.
        using (var unknown = FrameFixture.Register(Option((DatabaseProvider)99, "x")).BuildServiceProvider())
            Assert.Throws<ArgumentOutOfRangeException>(() => unknown.GetRequiredService<DbContextOptions<FrameContext>>());
        var badCache = Option(DatabaseProvider.Sqlite, "x");
        badCache.Cache.Provider = (Common.Frame.Enums.Cache.Provider)99;
        Assert.Throws<ArgumentOutOfRangeException>(() => FrameFixture.Register(badCache));
        var badBus = Option(DatabaseProvider.Sqlite, "x");
        badBus.EventBus = new EventBusOption { IsEnable = true, StorageProvider = (StorageProvider)99 };
        Assert.Throws<ArgumentOutOfRangeException>(() => FrameFixture.Register(badBus));
    }

    [Fact]
    public async Task Redis_cache_serves_the_data_service()
    {
        var option = Option(DatabaseProvider.Sqlite, $"Data Source={Path.Combine(fixture.Folder, "redis.db")}");
        // The database stays SQLite in the fixture folder; only the cache goes to Redis.
        option.Cache = new CacheOption { IsEnable = true, Provider = Common.Frame.Enums.Cache.Provider.Redis, ConnectionString = TestHosts.Redis };
        using var provider = Seeded(option);
        // A new key per run keeps values left in Redis by earlier runs out of the test.
        var key = $"common-test-{Guid.NewGuid()}";
        using var scope = provider.CreateScope();
        var data = scope.ServiceProvider.GetRequiredService<IDataService>();
        var before = await data.GetToListAsync<DictDto, DictEntity>(key, e => e.Code == "NoticeType");
        // The dict is edited in another scope, so only the database changes and the data service's
        // cached list stays as it was.
        using (var edit = provider.CreateScope())
        {
            var dicts = edit.ServiceProvider.GetRequiredService<IDictService>();
            var dict = dicts.FirstOrDefault(before[0].Id)!;
            dict.Name = "Changed";
            dicts.Update(dict);
        }
        // Without refresh the cached list still has the old name. With refresh: true the list is
        // reloaded and reads Changed.
        Assert.Equal(before[0].Name, (await data.GetToListAsync<DictDto, DictEntity>(key, e => e.Code == "NoticeType")).Single().Name);
        Assert.Equal("Changed", (await data.GetToListAsync<DictDto, DictEntity>(key, e => e.Code == "NoticeType", refresh: true)).Single().Name);
    }

    /// <summary>
    /// UseFrame runs on the built host before StartAsync, so its setup is done before any hosted
    /// services start.
    /// </summary>
    private static async Task<IHost> StartHost(FrameOption option, ListLoggerProvider? logs = null)
    {
        var builder = Host.CreateApplicationBuilder();
        if (logs != null)
            builder.Logging.AddProvider(logs);
        FrameFixture.Register(option, builder.Services);
        var host = builder.Build();
        host.Services.UseFrame();
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// Only the event bus is set in this option.
    /// </summary>
    private static FrameOption EventBus(StorageProvider storage, string? storageConnection, TransportProvider transport) => new()
    {
        EventBus = new EventBusOption { IsEnable = true, StorageProvider = storage, StorageConnectionString = storageConnection, TransportProvider = transport }
    };

    /// <summary>Waits, bounded, for a log line.</summary>
    private static async Task Until(ListLoggerProvider logs, string text)
    {
        // Polls every 20 ms. After the deadline the assertion fails and names the missing text.
        var deadline = DateTime.Now + Wait;
        while (!logs.Lines.Any(e => e.Contains(text)))
        {
            Assert.True(DateTime.Now < deadline, $"no log line with '{text}'");
            await Task.Delay(20);
        }
    }

    [Theory]
    [InlineData(StorageProvider.PostgreSql)]
    [InlineData(StorageProvider.Memory)]
    public async Task Event_bus_delivers_to_the_subscriber_and_logs_it(StorageProvider storage)
    {
        var logs = new ListLoggerProvider();
        // RunContinuationsAsynchronously keeps the awaiting test from running inline on CAP's
        // consumer thread when the subscriber sets the result.
        CapProbe.Received = new(TaskCreationOptions.RunContinuationsAsynchronously);
        using var host = await StartHost(EventBus(storage, TestHosts.Postgres("postgres"), TransportProvider.Memory), logs);
        var text = CapProbe.Expected = Guid.NewGuid().ToString();
        // The test waits for CAP to log its start before publishing.
        await Until(logs, "CAP started");
        await host.Services.GetRequiredService<ICapPublisher>().PublishAsync("common.test.probe", text);
        Assert.Equal(text, await CapProbe.Received.Task.WaitAsync(Wait));
        // The executed line may be logged after Received completes, so it is awaited rather than
        // only checked.
        await Until(logs, "CAP subscriber executed: common.test.probe");
        Assert.Contains(logs.Lines, e => e.Contains("CAP subscriber executing: common.test.probe"));
        await host.StopAsync();
    }

    [Fact]
    public async Task Stand_in_transports_and_SqlServer_storage_start()
    {
        // Each transport gets its own host, which is stopped and disposed before the next one
        // starts.
        foreach (var transport in new[] { TransportProvider.RabbitMQ, TransportProvider.Kafka, TransportProvider.Redis })
        {
            using var host = await StartHost(EventBus(StorageProvider.SqlServer, "Server=127.0.0.1;Database=cap", transport));
            // CapMessageQueueMakerService reports the transport's name. Redis reports
            // RedisStreams, so that name is shortened before comparing.
            Assert.Equal(transport.ToString(), host.Services.GetRequiredService<CapMessageQueueMakerService>().Name.Replace("RedisStreams", "Redis"));
            await host.StopAsync();
        }
    }

    private static FrameOption Cron(CronProvider provider, string? connectionString) => new()
    {
        CronTask = new CronTaskOption { IsEnable = true, Provider = provider, ConnectionString = connectionString }
    };

    [Theory]
    [InlineData(CronProvider.Memory)]
    [InlineData(CronProvider.PostgreSql)]
    [InlineData(CronProvider.Sqlite)]
    public async Task Cron_task_runs_a_scheduled_job(CronProvider provider)
    {
        // The memory store needs no connection string, and the SQLite store uses a file in the
        // fixture folder.
        var connection = provider switch
        {
            CronProvider.PostgreSql => TestHosts.Postgres("postgres"),
            CronProvider.Sqlite => $"Data Source={Path.Combine(fixture.Folder, "quartz.db")}",
            _ => null
        };
        ProbeJob.Ran = new(TaskCreationOptions.RunContinuationsAsynchronously);
        using var host = await StartHost(Cron(provider, connection));
        var scheduler = await host.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
        var name = ProbeJob.Expected = Guid.NewGuid().ToString();
        // The job and the trigger share the new name, and StartNow fires the trigger once right
        // away. The test passes when ProbeJob completes Ran within Wait.
        await scheduler.ScheduleJob(JobBuilder.Create<ProbeJob>().WithIdentity(name).Build(), TriggerBuilder.Create().WithIdentity(name).StartNow().Build());
        await ProbeJob.Ran.Task.WaitAsync(Wait);
        await host.StopAsync();
    }

    [Fact]
    public void SqlServer_cron_store_is_configured_and_UseFrame_migrates_for_a_persistent_store()
    {
        // Only the Quartz options are read, so no SQL Server is contacted.
        using (var sqlServer = FrameFixture.Register(Cron(CronProvider.SqlServer, "Server=127.0.0.1;Database=quartz")).BuildServiceProvider())
        {
            var store = sqlServer.GetRequiredService<Microsoft.Extensions.Options.IOptions<AdoJobStoreOptions>>().Value;
            var dataSource = sqlServer.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<DataSourceOptions>>().Get(store.DataSource);
            // A SqlServer cron store provisions its schema with CreateIfMissing and passes the
            // connection string through unchanged.
            Assert.Equal((SchemaProvisioning.CreateIfMissing, "SqlServer", "Server=127.0.0.1;Database=quartz"), (store.SchemaProvisioning, dataSource.Provider, dataSource.ConnectionString));
        }

        // Combines a persistent SQLite cron store with a SQLite database, the case in which
        // UseFrame is expected to migrate the frame database.
        var option = Option(DatabaseProvider.Sqlite, $"Data Source={Path.Combine(fixture.Folder, "migrate.db")}");
        option.CronTask = new CronTaskOption { IsEnable = true, Provider = CronProvider.Sqlite, ConnectionString = $"Data Source={Path.Combine(fixture.Folder, "quartz-migrate.db")}" };
        using var provider = FrameFixture.Register(option).BuildServiceProvider();
        provider.UseFrame();
        using var scope = provider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<FrameContext>();
        // Counts the migrations history table in sqlite_master; a result of 1 means UseFrame
        // applied migrations.
        Assert.Equal(1, context.Database.SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM sqlite_master WHERE name = '__EFMigrationsHistory'").Single());
    }
}
