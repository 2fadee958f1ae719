using Common.NETCore;
using DotNetCore.CAP;
using DotNetCore.CAP.Filter;
using DotNetCore.CAP.Processor;
using DotNetCore.CAP.SqlServer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using FluentValidation;
using System.Security.Claims;
using Common.Service.Entities;
using Common.Service.Dtos;
using Common.Service.Dtos.Validators;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Common.EntityFramework.Extensions;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Quartz;
using Common.AspNetCore.Extensions;
using Common.Frame.Contexts;
using Common.Frame.Enums;
using Common.Frame.Services.Account;
using Common.Frame.Services.Account.Interfaces;
using Common.Frame.Services.Cache;
using Common.Frame.Services.Cache.Interfaces;
using Common.Frame.Services.Frame;
using Common.Frame.Services.Frame.Interfaces;
using Common.Frame.Services.Trace;
using Common.Frame.Services.Trace.Interfaces;
using Common.Frame.Options;
using Microsoft.Extensions.Logging;
using Common.Service.Interceptors;
using Microsoft.Extensions.Options;
using Common.NETCore.Utility;
using Common.NETCore.Helpers;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Infrastructure.Internal;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;
using Common.Mapping;
using Common.Frame.Dtos.Account;
using Common.Frame.Dtos.Frame;
using Common.Frame.Entities.Account;
using Common.Frame.Entities.Frame;
using Common.Frame.Interceptors;
using Common.Service.Filters;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace Common.Frame.Extensions
{
    /// <summary>
    /// 服务扩展
    /// </summary>
    public static class ServiceExtension 
    {
        /// <summary>
        /// 框架选项
        /// </summary>
        public static FrameOption FrameOption { get; set; } = new FrameOption();

        /// <summary>
        /// 初始化数据库数据操作
        /// </summary>
        public static Action<IServiceProvider, FrameContext>? InitDatabaseDataAction { get; set; }

        /// <summary>
        /// 添加框架
        /// </summary>
        public static IServiceCollection AddFrame(this IServiceCollection services, IConfiguration configuration, string appName, string activationCode, Func<FrameOption>? setupAction = null)
        {
            // A throwaway provider is built from whatever has been registered so far, only to
            // obtain a logger before the real application provider exists; it is a separate
            // container from the one the host builds later.
            var loggerProvider = services.BuildServiceProvider();
            var logger = loggerProvider.GetRequiredService<ILogger<BaseEntity>>();

            //应用校验
            {
                // The result carries Success, Message and Value, and its Value is logged under the
                // RequestCode label.
                var result = License.ValidateApp(appName, activationCode);
                logger.LogInformation("RequestCode: {RequestCode}", result.Value);
                logger.LogInformation("ActivationCode: {ActivationCode}", activationCode);

                // A null expiry skips the warning entirely, so only codes that report an expiry
                // time can trigger it.
                var expireTime = License.GetActivationCodeExpireTime(activationCode);
                if(expireTime != null)
                {
                    // The difference is taken against local time; an already expired code gives a
                    // negative span, which is also below the threshold and so also logs the
                    // warning, e.g. expiry in 3 days gives 3 < 10 and warns.
                    var diff = expireTime.Value - DateTime.Now;
                    if(diff < TimeSpan.FromDays(10))
                    {
                        logger.LogWarning("The activation code expires in less than 10 days, please update it in time.");
                    }
                }

                // A failed validation logs its message and ends the whole process, so none of the
                // registrations below run.
                if (!result.Success)
                {
                    logger.LogError(result.Message);
                    // Disposing the provider writes out the console logger's queue before the exit.
                    loggerProvider.Dispose();
                    // Exit code 0 is passed, so the process reports a normal exit even though
                    // validation failed.
                    Environment.Exit(0);
                }
            }

            //服务
            {
                // Scoped lifetime gives one instance per DI scope (per request in ASP.NET Core),
                // so these services can share the scoped FrameContext registered by AddDatabase.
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
                // Only assemblies already loaded into the AppDomain at this moment are scanned;
                // validators in assemblies loaded later are not registered.
                services.AddValidatorsFromAssemblies(AppDomain.CurrentDomain.GetAssemblies());
                // DataService works on AuditDto itself, whose generic validator the scan skips.
                services.AddScoped<IValidator<AuditDto>, AuditDtoValidator<AuditDto>>();
            }

            //选项
            {
                // Without a setup delegate the current static FrameOption is kept, which is the
                // default instance unless something assigned it earlier.
                if (setupAction != null)
                {
                    // The whole options object is replaced, not merged, so the delegate must
                    // return every section it needs; sections it leaves at their defaults take the
                    // FrameOption defaults.
                    FrameOption = setupAction();
                }
            }

            //服务
            {
                // These calls come after the option replacement so they read the caller's
                // settings; each returns without registering anything when its section's IsEnable
                // is false.
                AddDatabase(services, FrameOption.Database);
                AddCache(services, FrameOption.Cache);
                AddEventBus(services, FrameOption.EventBus);
                AddCronTask(services, FrameOption.CronTask, configuration);
            }

            // Returning the collection lets the call be chained with other registrations.
            return services;
        }

        /// <summary>
        /// 使用框架
        /// </summary>
        public static IServiceProvider UseFrame(this IServiceProvider provider)
        {
            // A scope is needed because FrameContext is registered as scoped (pooled) and cannot
            // be resolved from the root provider directly.
            using var scope = provider.CreateScope();
            // The context is null when the database section is disabled. The scope is disposed
            // when this method returns.
            var context = scope.ServiceProvider.GetService<FrameContext>();

            // The null-forgiving operator relies on AddDatabase having registered FrameContext
            // whenever Database.IsEnable is true.
            if(FrameOption.Database.IsEnable)
            {
                if (FrameOption.Database.Provider == Database.Provider.Sqlite)
                {
                    // With synchronous OFF, SQLite hands writes to the operating system without
                    // waiting for them to reach disk, trading durability on power loss for faster
                    // writes.
                    context!.Database.ExecuteSqlRaw("PRAGMA synchronous = OFF;");
                }
            }
            // The in-memory Quartz store needs no tables, so only persistent cron-task providers
            // lead to a migration; the migrations applied are those of FrameContext.
            if (FrameOption.CronTask.IsEnable && FrameOption.CronTask.Provider != CronTask.Provider.Memory )
            {
                if(FrameOption.CronTask.Provider == CronTask.Provider.SqlServer)
                {
                    // The null-conditional call means no migration runs when the database section
                    // is disabled and no FrameContext was resolved.
                    context?.Database.Migrate();
                }
                else if(FrameOption.CronTask.Provider == CronTask.Provider.PostgreSql)
                {
                    context?.Database.Migrate();
                }
                else if(FrameOption.CronTask.Provider == CronTask.Provider.Sqlite)
                {
                    context?.Database.Migrate();
                }
                else
                {
                    // A provider value outside the three handled ones is rejected at startup;
                    // Enum.GetName gives null as the message for a value that is not a defined
                    // member.
                    throw new ArgumentOutOfRangeException(nameof(FrameOption.CronTask.Provider), Enum.GetName(FrameOption.CronTask.Provider));
                }
            }

            // Returning the provider allows chaining after startup calls.
            return provider;
        }

        /// <summary>
        /// Registers FrameContext through a context pool plus the EF repositories; the options
        /// lambda below is invoked when EF first builds the context options, not while AddFrame
        /// runs.
        /// </summary>
        private static IServiceCollection AddDatabase(this IServiceCollection services, DatabaseOption option)
        {
            // When disabled, neither FrameContext nor the repositories are registered, which is
            // why UseFrame resolves the context with GetService and can get null.
            if (!option.IsEnable) return services;

            //DbContextPool
            services.AddDbContextPool<FrameContext>(builder =>
            {
                // The provider chooses which EF Core database extension configures the options;
                // each branch applies the same split-query switch.
                if (option.Provider == Database.Provider.SqlServer)
                {
                    builder.UseSqlServer(option.ConnectionString, sqlServerBuilder =>
                    {
                        if (option.EnableSplitQuery)
                        {
                            // Split query makes EF load included collections with separate SQL
                            // statements instead of one joined statement, which avoids row
                            // duplication at the cost of extra round trips.
                            sqlServerBuilder.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
                        }
                    });
                }
                else if (option.Provider == Database.Provider.PostgreSql)
                {
                    builder.UseNpgsql(option.ConnectionString, npgsqlBuilder =>
                    {
                        if (option.EnableSplitQuery)
                        {
                            npgsqlBuilder.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
                        }
                    });
                }
                else if (option.Provider == Database.Provider.Sqlite)
                {
                    // A relative SQLite data source is anchored to the application's base
                    // directory rather than the working directory, e.g. "Data Source=frame.db"
                    // becomes the file frame.db next to the binaries; Path.Combine keeps an
                    // absolute DataSource unchanged.
                    SqliteConnectionStringBuilder sqliteConnectionStringBuilder = new SqliteConnectionStringBuilder(option.ConnectionString);
                    sqliteConnectionStringBuilder.DataSource = Path.Combine(AppContext.BaseDirectory, sqliteConnectionStringBuilder.DataSource);

                    builder.UseSqlite(sqliteConnectionStringBuilder.ToString(), sqliteBuilder =>
                    {
                        if (option.EnableSplitQuery)
                        {
                            sqliteBuilder.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
                        }
                    });
                }
                else
                {
                    // Because this lambda runs lazily, an unknown provider throws when the context
                    // is first resolved, not during registration.
                    throw new ArgumentOutOfRangeException(nameof(option.Provider), Enum.GetName(option.Provider));
                }

                // These three switches come straight from the option, so logging of parameter
                // values, detailed errors and concurrent-use checks can be turned on per
                // environment.
                builder.EnableSensitiveDataLogging(option.EnableSensitiveDataLogging);
                builder.EnableDetailedErrors(option.EnableDetailedErrors);
                builder.EnableThreadSafetyChecks(option.EnableChecks);
                // The audit interceptor is always attached, while the data-audit interceptor is
                // attached only when EnableDataAudit is set.
                builder.AddInterceptors(new AuditInterceptor());
                if (option.EnableDataAudit)
                {
                    builder.AddInterceptors(new DataAuditInterceptor());
                }
            }, poolSize: 1024);

            //Repository
            services.AddEFRepository();

            // Returns the same collection so the method can be chained.
            return services;
        }

        /// <summary>
        /// Registers one IDistributedCache implementation chosen by the cache provider.
        /// </summary>
        private static IServiceCollection AddCache(this IServiceCollection services, CacheOption option)
        {
            // When disabled, this method registers no IDistributedCache.
            if (!option.IsEnable) return services;

            if (option.Provider == Cache.Provider.Memory)
            {
                // The memory variant keeps entries in the process, so separate application
                // instances do not share them.
                services.AddDistributedMemoryCache();
            }
            else if (option.Provider == Cache.Provider.Redis)
            {
                // For Redis, the option's ConnectionString is passed as the StackExchange.Redis
                // configuration string.
                services.AddStackExchangeRedisCache(x =>
                {
                    x.Configuration = option.ConnectionString;
                });
            }
            else
            {
                // Unlike the database lambda, this throw happens during AddFrame itself because
                // the provider is checked immediately.
                throw new ArgumentOutOfRangeException(nameof(option.Provider), Enum.GetName(option.Provider));
            }

            return services;
        }

        /// <summary>
        /// Configures the CAP event bus and registers its subscriber types; nothing is registered
        /// when the section is disabled.
        /// </summary>
        private static IServiceCollection AddEventBus(this IServiceCollection services, EventBusOption option)
        {
            if (!option.IsEnable) return services;
            
            //CAP
            services.AddCap(opt =>
            {
                // CAP waits 60 seconds between retries of a failed message.
                opt.FailedRetryInterval = 60;

                // CapLoggingFilter is applied around CAP subscriber execution.
                opt.UseFilter<CapLoggingFilter>();

                // Storage and transport are configured separately from the storage and
                // transport settings of the option.
                opt.UseStorage(option.StorageProvider, option.StorageConnectionString);

                // An unknown transport or storage provider throws from the switch expressions
                // while CAP applies this configuration.
                opt.UseMessageQueue(option.TransportProvider, option.TransportConnectionString);
            });

            //消费者
            services.RegisterAssemblyTypes(x => x.IsAssignableTo(typeof(ICapSubscribe)), AppDomain.CurrentDomain.GetAssemblies());

            // Returns the collection for chaining.
            return services;
        }

        /// <summary>
        /// 使用消息存储
        /// </summary>
        private static CapOptions UseStorage(this CapOptions options, EventBus.StorageProvider provider, string? connectionString) => provider switch
        {
            EventBus.StorageProvider.Memory => options.UseInMemoryStorage(),
            EventBus.StorageProvider.SqlServer => options.UseSqlServer(connectionString),
            EventBus.StorageProvider.PostgreSql => options.UsePostgreSql(connectionString!),
            _ => throw new ArgumentOutOfRangeException(nameof(provider), Enum.GetName(provider))
        };

        /// <summary>
        /// 使用消息通道
        /// </summary>
        private static CapOptions UseMessageQueue(this CapOptions options, EventBus.TransportProvider provider, string? connectionString) => provider switch
        {
            EventBus.TransportProvider.Memory => options.UseInMemoryMessageQueue(),
            EventBus.TransportProvider.RabbitMQ => options.UseRabbitMQ(connectionString),
            EventBus.TransportProvider.Kafka => options.UseKafka(connectionString),
            EventBus.TransportProvider.Redis => options.UseRedis(connectionString),
            _ => throw new ArgumentOutOfRangeException(nameof(provider), Enum.GetName(provider))
        };

        /// <summary>
        /// Registers Quartz with either an in-memory or a database job store, and a hosted service
        /// that runs the scheduler.
        /// </summary>
        private static IServiceCollection AddCronTask(this IServiceCollection services, CronTaskOption option, IConfiguration configuration)
        {
            // When disabled, no Quartz services or hosted service are added.
            if(!option.IsEnable) return services;

            //Quartz
            services.Configure<QuartzOptions>(configuration.GetSection("Frame:CronTask:Quartz"));
            services.AddQuartz(q =>
            {
                q.ConfigureScheduler(options =>
                {
                    // The scheduler gets a fixed instance name; with a persistent store, Quartz
                    // keys its table rows by this scheduler name.
                    options.InstanceName = "LORVENEX";
                });

                if (option.Provider == CronTask.Provider.Memory)
                {
                    // The in-memory store loses scheduled jobs and triggers on restart.
                    q.UseInMemoryStore();
                }
                else 
                {
                    // The connection string is checked here because every persistent branch below
                    // needs it.
                    Guard.NotNull(option.ConnectionString);

                    q.UsePersistentStore(c =>
                    {
                        // ProvisionSchema has Quartz create its own tables when they are missing,
                        // which is separate from the FrameContext migrations run by UseFrame.
                        c.ProvisionSchema();
                        // Job data is stored as JSON written with System.Text.Json.
                        c.UseSystemTextJsonSerializer();
                        if (option.Provider == CronTask.Provider.SqlServer)
                        {
                            c.UseSqlServer(o =>
                            {
                                o.ConnectionString = option.ConnectionString;
                            });
                        }
                        else if(option.Provider == CronTask.Provider.PostgreSql)
                        {
                            c.UsePostgres(o =>
                            {
                                o.ConnectionString = option.ConnectionString;
                            });
                        }
                        else if (option.Provider == CronTask.Provider.Sqlite)
                        {
                            c.UseSqlite(o =>
                            {
                                // The SQLite path is anchored to the base directory in the same
                                // way as in AddDatabase, so a relative file name resolves to the
                                // same folder for both.
                                SqliteConnectionStringBuilder sqliteConnectionStringBuilder = new SqliteConnectionStringBuilder(option.ConnectionString);
                                sqliteConnectionStringBuilder.DataSource = Path.Combine(AppContext.BaseDirectory, sqliteConnectionStringBuilder.DataSource);

                                o.ConnectionString = sqliteConnectionStringBuilder.ToString();
                            });
                        }
                        else
                        {
                            // Thrown when Quartz applies this store configuration for an unhandled
                            // provider value.
                            throw new ArgumentOutOfRangeException(nameof(option.Provider), Enum.GetName(option.Provider));
                        }
                    });
                }
            });
            // The hosted service starts and stops the scheduler together with the application
            // host.
            services.AddQuartzHostedService(opt =>
            {
                // when shutting down we want jobs to complete gracefully
                opt.WaitForJobsToComplete = true;
            });

            // Returns the collection for chaining.
            return services;
        }

        /// <summary>
        /// 使用框架数据库
        /// </summary>
        public static FrameContext? UseFrameDatabase(this IServiceScope scope)
        {
            // Returns null without touching the database unless IsResetData is set, so callers
            // must expect null in normal runs.
            if (!FrameOption.Database.IsResetData) return null;

            // The scope's provider supplies the context and is also passed to
            // InitDatabaseDataAction, so both see the same scoped services.
            IServiceProvider provider = scope.ServiceProvider;

            //获取数据上下文
            FrameContext dataContext = provider.GetRequiredService<FrameContext>();

            // EnsureDeleted drops the whole database, not only the framework tables, and
            // EnsureCreated then builds the schema directly from the FrameContext model rather
            // than through migrations.
            dataContext.Database.EnsureDeleted();
            dataContext.Database.EnsureCreated();

            //用户
            List<UserDto> userDtoList =
            [
                new()
                {
                    // A fixed Id lets the user-org link below refer to this user; the password is
                    // stored as the SHA-256 hash from SecurityHelper, and Gender holds the
                    // "Unknown" code seeded in the UserGender dictionary.
                    Id = "Admin",
                    Username = "Admin",
                    Password = SecurityHelper.HashSHA256("123456"),
                    Name = "管理",
                    Nick = "管理",
                    Gender = "Unknown",
                    Birthday = new DateTime(1988, 8, 8),
                    Phone = "18888888888",
                    Mail = "admin@mail.com",
                    Avatar = "",
                    IsOnline = false,
                    IsSystem = true,
                }
            ];
            // Map turns the DTOs into entities and AddRange only marks them as added; nothing is
            // written until the single SaveChanges at the end.
            List<UserEntity> userEntityList = userDtoList.Map<List<UserEntity>>();
            dataContext.AddRange(userEntityList);

            //组织
            List<OrgDto> orgDtoList =
            [
                new OrgDto
                {
                    // Root has a fixed Id; the Default org below reads its ParentId from this list
                    // by code, so it follows the Root Id if that literal changes.
                    Id = "Root",
                    Code = "Root",
                    Name = "组织",
                }
            ];
            // No Id is set on the Default org, so whatever Id this DTO holds is what the user-org
            // link below picks up.
            orgDtoList.Add(new OrgDto
            {
                ParentId = orgDtoList.First(e => e.Code == "Root").Id,
                Code = "Default",
                Name = "默认",
            });
            // Both orgs are mapped and queued together.
            List<OrgEntity> orgEntityList = orgDtoList.Map<List<OrgEntity>>();
            dataContext.AddRange(orgEntityList);

            {
                //用户组织
                List<UserOrgDto> userOrgDtoList =
                [
                    new UserOrgDto
                    {
                        // The link reads both Ids from the lists by Username and Code; First
                        // throws if a code is renamed without updating these lookups.
                        UserId = userDtoList.First(e => e.Username == "Admin").Id,
                        OrgId = orgDtoList.First(e => e.Code == "Default").Id,
                    }
                ];
                // Mapped and queued like the other seed rows.
                List<UserOrgEntity> userOrgEntityList = userOrgDtoList.Map<List<UserOrgEntity>>();
                dataContext.AddRange(userOrgEntityList);
            }

            {
                //权限
                List<PermissionDto> permissionDtoList =
                [
                    //全局
                    new PermissionDto
                    {
                        // These entries build a tree of 13 permissions: Root, then Account, Frame
                        // and Trace as its children, each with its own leaf menus; SortNumber
                        // orders siblings, and Type "Menu" and Method "Get" are codes seeded in
                        // the dictionaries below.
                        Id = "Root",
                        Type = "Menu",
                        Code = "Root",
                        Name = "权限",
                        Icon = "",
                        Method = "Get",
                        Target = "/",
                        SortNumber = 0,
                    },

                    //账户权限
                    new PermissionDto
                    {
                        ParentId = "Root",
                        Type = "Menu",
                        Code = "Account",
                        Name = "系统权限",
                        Icon = "fa-fw fa-solid fa-shield-alt",
                        Method = "Get",
                        Target = "/Account",
                        SortNumber = 1,
                    },
                ];
                // The child's ParentId is whatever Id the Account DTO holds at this point, looked
                // up by code rather than written as a literal.
                permissionDtoList.Add(new PermissionDto
                {
                    ParentId = permissionDtoList.First(e => e.Code == "Account").Id,
                    Type = "Menu",
                    Code = "AccountUser",
                    Name = "用户管理",
                    Icon = "fa-fw fa-solid fa-caret-right",
                    Method = "Get",
                    Target = "/Account/User/Index",
                    SortNumber = 1,
                });
                // Same parent lookup as the previous entry; SortNumber 2 places it second under
                // Account.
                permissionDtoList.Add(new PermissionDto
                {
                    ParentId = permissionDtoList.First(e => e.Code == "Account").Id,
                    Type = "Menu",
                    Code = "AccountRole",
                    Name = "角色管理",
                    Icon = "fa-fw fa-solid fa-caret-right",
                    Method = "Get",
                    Target = "/Account/Role/Index",
                    SortNumber = 2,
                });
                // Third child of Account, parented by the same code lookup.
                permissionDtoList.Add(new PermissionDto
                {
                    ParentId = permissionDtoList.First(e => e.Code == "Account").Id,
                    Type = "Menu",
                    Code = "AccountOrg",
                    Name = "组织管理",
                    Icon = "fa-fw fa-solid fa-caret-right",
                    Method = "Get",
                    Target = "/Account/Org/Index",
                    SortNumber = 3,
                });
                // Last child of Account; the lookups must run after Account is in the list, which
                // is why these entries are added one by one.
                permissionDtoList.Add(new PermissionDto
                {
                    ParentId = permissionDtoList.First(e => e.Code == "Account").Id,
                    Type = "Menu",
                    Code = "AccountPermission",
                    Name = "权限管理",
                    Icon = "fa-fw fa-solid fa-caret-right",
                    Method = "Get",
                    Target = "/Account/Permission/Index",
                    SortNumber = 4,
                });

                //框架权限
                permissionDtoList.Add(new PermissionDto
                {
                    ParentId = "Root",
                    Type = "Menu",
                    Code = "Frame",
                    Name = "系统管理",
                    Icon = "fa-fw fa-solid fa-cogs",
                    Method = "Get",
                    Target = "/Frame",
                    SortNumber = 2,
                });
                // Frame children take the Id of the Frame entry added just above, found by code.
                permissionDtoList.Add(new PermissionDto
                {
                    ParentId = permissionDtoList.First(e => e.Code == "Frame").Id,
                    Type = "Menu",
                    Code = "FrameNotice",
                    Name = "系统通知",
                    Icon = "fa-fw fa-solid fa-caret-right",
                    Method = "Get",
                    Target = "/Frame/Notice/Index",
                    SortNumber = 1,
                });
                // Second Frame child, ordered by SortNumber 2.
                permissionDtoList.Add(new PermissionDto
                {
                    ParentId = permissionDtoList.First(e => e.Code == "Frame").Id,
                    Type = "Menu",
                    Code = "FrameConfig",
                    Name = "配置管理",
                    Icon = "fa-fw fa-solid fa-caret-right",
                    Method = "Get",
                    Target = "/Frame/Config/Index",
                    SortNumber = 2,
                });
                // Third Frame child; its code matches the FrameDict menu target.
                permissionDtoList.Add(new PermissionDto
                {
                    ParentId = permissionDtoList.First(e => e.Code == "Frame").Id,
                    Type = "Menu",
                    Code = "FrameDict",
                    Name = "字典管理",
                    Icon = "fa-fw fa-solid fa-caret-right",
                    Method = "Get",
                    Target = "/Frame/Dict/Index",
                    SortNumber = 3,
                });

                //追踪权限
                permissionDtoList.Add(new PermissionDto
                {
                    ParentId = "Root",
                    Type = "Menu",
                    Code = "Trace",
                    Name = "系统日志",
                    Icon = "fa-fw fa-solid fa-book",
                    Method = "Get",
                    Target = "/Trace",
                    SortNumber = 3,
                });
                // Trace children take the Id of the Trace entry added just above it.
                permissionDtoList.Add(new PermissionDto
                {
                    ParentId = permissionDtoList.First(e => e.Code == "Trace").Id,
                    Type = "Menu",
                    Code = "TraceUserAction",
                    Name = "用户日志",
                    Icon = "fa-fw fa-solid fa-caret-right",
                    Method = "Get",
                    Target = "/Trace/UserAction/Index",
                    SortNumber = 1,
                });
                // Second Trace child, the last permission in the tree.
                permissionDtoList.Add(new PermissionDto
                {
                    ParentId = permissionDtoList.First(e => e.Code == "Trace").Id,
                    Type = "Menu",
                    Code = "TraceDataAudit",
                    Name = "数据日志",
                    Icon = "fa-fw fa-solid fa-caret-right",
                    Method = "Get",
                    Target = "/Trace/DataAudit/Index",
                    SortNumber = 2,
                });
                // All 13 permission DTOs are mapped and queued in one call.
                List<PermissionEntity> permissionEntityList = permissionDtoList.Map<List<PermissionEntity>>();
                dataContext.AddRange(permissionEntityList);
            }

            {
                //字典
                List<DictDto> dictDtoList =
                [
                    new DictDto
                    {
                        // Seven dictionaries are defined here, and each item below finds its
                        // dictionary by Code.
                        Code = "UserGender",
                        Name = "用户性别",
                    },
                    new DictDto
                    {
                        Code = "PermissionType",
                        Name = "权限类型",
                    },
                    new DictDto
                    {
                        Code = "PermissionMethod",
                        Name = "权限方法",
                    },
                    new DictDto
                    {
                        Code = "NoticeType",
                        Name = "通知类型",
                    },
                    new DictDto
                    {
                        Code = "NoticeLevel",
                        Name = "通知等级",
                    },
                    new DictDto
                    {
                        Code = "NoticeTarget",
                        Name = "通知目标",
                    },
                    new DictDto
                    {
                        Code = "NoticeState",
                        Name = "通知状态",
                    }
                ];
                // 18 items in total: 3 genders, 2 permission types, 4 methods, 1 notice type, 3
                // levels, 2 targets and 3 states; each item takes its DictId from the dictionary
                // DTO with the matching code.
                List<DictItemDto> dictItemDtoList =
                [
                    new DictItemDto
                    {
                        // The item codes here match values used elsewhere in the seed, such as the
                        // Admin user's Gender "Unknown".
                        DictId = dictDtoList.First(e => e.Code == "UserGender").Id,
                        Code = "Unknown",
                        Name = "未知",
                        SortNumber = 1,
                    },
                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "UserGender").Id,
                        Code = "Male",
                        Name = "男",
                        SortNumber = 2,
                    },
                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "UserGender").Id,
                        Code = "Female",
                        Name = "女",
                        SortNumber = 3,
                    },

                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "PermissionType").Id,
                        Code = "Menu",
                        Name = "菜单",
                        SortNumber = 1,
                    },
                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "PermissionType").Id,
                        Code = "Button",
                        Name = "按钮",
                        SortNumber = 2,
                    },

                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "PermissionMethod").Id,
                        Code = "Get",
                        Name = "Get",
                        SortNumber = 1,
                    },
                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "PermissionMethod").Id,
                        Code = "Post",
                        Name = "Post",
                        SortNumber = 2,
                    },
                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "PermissionMethod").Id,
                        Code = "Put",
                        Name = "Put",
                        SortNumber = 3,
                    },
                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "PermissionMethod").Id,
                        Code = "Delete",
                        Name = "Delete",
                        SortNumber = 4,
                    },

                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "NoticeType").Id,
                        Code = "Default",
                        Name = "默认",
                        SortNumber = 1,
                    },

                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "NoticeLevel").Id,
                        Code = "High",
                        Name = "高",
                        SortNumber = 1,
                    },
                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "NoticeLevel").Id,
                        Code = "Medium",
                        Name = "中",
                        SortNumber = 2,
                    },
                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "NoticeLevel").Id,
                        Code = "Low",
                        Name = "低",
                        SortNumber = 3,
                    },

                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "NoticeTarget").Id,
                        Code = "All",
                        Name = "全部",
                        SortNumber = 1,
                    },
                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "NoticeTarget").Id,
                        Code = "Range",
                        Name = "范围",
                        SortNumber = 2,
                    },

                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "NoticeState").Id,
                        Code = "Created",
                        Name = "创建",
                        SortNumber = 1,
                    },
                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "NoticeState").Id,
                        Code = "Published",
                        Name = "发布",
                        SortNumber = 2,
                    },
                    new DictItemDto
                    {
                        DictId = dictDtoList.First(e => e.Code == "NoticeState").Id,
                        Code = "Revoked",
                        Name = "撤回",
                        SortNumber = 3,
                    },
                ];
                // Dictionaries are mapped and added before their items.
                List<DictEntity> dictEntityList = dictDtoList.Map<List<DictEntity>>();
                dataContext.AddRange(dictEntityList);
                List<DictItemEntity> dictItemEntityList = dictItemDtoList.Map<List<DictItemEntity>>();
                dataContext.AddRange(dictItemEntityList);
            }

            // One SaveChanges writes every queued seed row in a single call.
            dataContext.SaveChanges();

            // The hook runs after the seed is saved and gets the same provider and context;
            // anything it adds needs its own SaveChanges.
            InitDatabaseDataAction?.Invoke(provider, dataContext);

            // The returned context belongs to the caller's scope and is disposed together with it.
            return dataContext;
        }
    }
}
