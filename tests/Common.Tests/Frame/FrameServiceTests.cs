/*
 * Tests the frame services on the fixture's seeded SQLite database. It covers the seed contents,
 * the init hook of UseFrameDatabase, notice publishing and reading, config lookup and group
 * saving, dictionary item paging, and localized validation messages. Get resolves services from
 * the test's own scope. Fresh resolves from a new scope, so a check reads what was saved rather
 * than what the first scope's context tracks. SiteConfigService derives from ConfigService to save
 * an object's properties as config entries.
 */
using Common.Frame.Contexts;
using Common.Frame.Dtos.Frame;
using Common.Frame.Entities.Frame;
using Common.Frame.Extensions;
using Common.Frame.Services.Account.Interfaces;
using Common.Frame.Services.Cache.Interfaces;
using Common.Frame.Services.Frame;
using Common.Frame.Services.Frame.Interfaces;
using Common.Frame.Services.Trace.Interfaces;
using Common.EntityFramework.Services.Interfaces;
using Common.Service.Pager.Models;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Common.Tests.Frame;

/// <summary>
/// Each property is saved as one config entry under its name. An existing key is matched whatever
/// its case, as the lower-case theme entry in the test shows.
/// </summary>
public class SiteConfig
{
    public string? Title { get; set; }
    public string? Theme { get; set; }
}

/// <summary>A derived config service, as an application writes one to save a group.</summary>
public class SiteConfigService(IRepository<FrameContext, ConfigEntity> repository, IValidator<ConfigDto> validator) : ConfigService(repository, validator)
{
    /// <summary>
    /// Returns the number of entries written. Saving an object with only Title set still returns 2,
    /// so null properties are written as well.
    /// </summary>
    public Task<int> SaveAsync(SiteConfig config) => SetValuesAsync(config);
}

[Collection("Frame")]
public class FrameServiceTests(FrameFixture fixture) : FrameTestBase(fixture)
{
    /// <summary>
    /// A size of 100 exceeds every list these tests build, so each page holds the whole result.
    /// </summary>
    private static readonly Page All = new() { Size = 100 };

    [Fact]
    public void Every_service_resolves_and_the_seed_is_there()
    {
        Assert.True(Get<IUserService>().FirstOrDefault("Admin")!.IsSystem);
        // These are the seed's numbers: two orgs, 13 permissions and 7 dicts. Any change to the
        // seed data must update them.
        Assert.Equal(["Default", "Root"], Get<IOrgService>().ToList(e => true).Select(e => e.Code).Order());
        Assert.Equal(13, Get<IPermissionService>().ToList(e => true).Count);
        Assert.Equal(7, Get<IDictService>().ToList(e => true).Count);
        Assert.True(Get<IDictItemService>().Any(e => e.Code == "Range"));
    }

    [Fact]
    public void UseFrameDatabase_runs_the_init_action_and_does_nothing_without_reset()
    {
        var seen = 0;
        // The hook receives the context after seeding. Storing the count plus one makes seen
        // nonzero even with no configs, so a value of 1 means the hook ran over an empty config
        // table.
        ServiceExtension.InitDatabaseDataAction = (_, context) => seen = context.Set<ConfigEntity>().Count() + 1;
        try
        {
            fixture.Reseed();
            Assert.Equal(1, seen);
            ServiceExtension.FrameOption.Database.IsResetData = false;
            using var scope = fixture.Scope();
            // Without reset, UseFrameDatabase returns null and does not seed; the next Reseed
            // replaces the changed option.
            Assert.Null(scope.UseFrameDatabase());
        }
        finally
        {
            // The action is static and shared, so it is cleared even when an assert fails.
            // Otherwise every later reseed would run it.
            ServiceExtension.InitDatabaseDataAction = null;
        }
    }

    private NoticeDto Notice(string target, params string[] readers) => new()
    {
        UserId = "Admin", Title = "t", Type = "Default", Level = "Low", State = "Created", Target = target, TargetUsers = readers
    };

    [Fact]
    public async Task NoticeService_publishes_to_its_readers_reads_and_revokes()
    {
        Get<IUserService>().Add(new Common.Frame.Dtos.Account.UserDto { Id = "u2", Username = "u2", Password = "p" });
        var notices = Get<INoticeService>();
        // u2 is listed twice, yet u2 receives a single row below, so duplicate readers collapse
        // into one.
        var range = Notice("Range", "Admin", "u2", "u2");
        var all = Notice("All");
        notices.Add([range, all]);

        // Publishing both returns 2. Publishing the same notice again returns 0 and keeps its
        // PublishTime, so notices that are already published are skipped.
        Assert.Equal(2, await Fresh<INoticeService>(fixture).PublishAsync([range.Id, all.Id]));
        var published = Fresh<INoticeService>(fixture).FirstOrDefault(range.Id)!;
        Assert.Equal("Published", published.State);
        Assert.Equal(0, await Fresh<INoticeService>(fixture).PublishAsync([range.Id]));
        Assert.Equal(published.PublishTime, Fresh<INoticeService>(fixture).FirstOrDefault(range.Id)!.PublishTime);

        // Both notices count as sent by Admin, but only the Range notice reaches u2's inbox and
        // Admin's unread list.
        Assert.Equal(2, (await notices.SendGetPageAsync("Admin", All)).TotalCount);
        var received = Assert.Single((await notices.ReceiveGetPageAsync("u2", All)).Data);
        Assert.Equal((range.Id, "u2", false), (received.Id, received.UserId, received.IsRead));
        Assert.Single((await notices.ReceiveNoReadGetPageAsync("Admin", All)).Data);

        // ReadByUserAsync marks u2's one row, giving 1. ReadByNoticeAsync then marks the notice's
        // remaining unread row, Admin's, again giving 1.
        Assert.Equal(1, await notices.ReadByUserAsync(["u2"]));
        Assert.Empty((await notices.ReceiveNoReadGetPageAsync("u2", All)).Data);
        Assert.True(Assert.Single((await notices.ReceiveGetPageAsync("u2", All)).Data).IsRead);
        Assert.Equal(1, await notices.ReadByNoticeAsync([range.Id]));
        Assert.Empty((await notices.ReceiveNoReadGetPageAsync("Admin", All)).Data);

        await notices.RevokeAsync([range.Id]);
        Assert.Equal("Revoked", Fresh<INoticeService>(fixture).FirstOrDefault(range.Id)!.State);
        // A revoked notice drops out of its readers' inboxes.
        Assert.Empty((await notices.ReceiveGetPageAsync("u2", All)).Data);
    }

    [Fact]
    public async Task ConfigService_finds_keys_and_saves_a_group()
    {
        var configs = Get<IConfigService>();
        configs.Add(new ConfigDto { Key = "Site.Name", Value = "x" });
        // Key lookups ignore case, in both the sync and async forms.
        Assert.Equal("x", configs.FirstOrDefaultByKey("site.NAME").Value);
        Assert.True(await configs.AnyKeyAsync("SITE.name"));
        Assert.False(configs.AnyKey("other"));

        configs.Add(new ConfigDto { Key = "theme", Value = "light" });
        // Built from the same scope's repository and validator rather than resolved from the
        // container.
        var site = new SiteConfigService(Get<IRepository<FrameContext, ConfigEntity>>(), Get<IValidator<ConfigDto>>());
        Assert.Equal(2, await site.SaveAsync(new SiteConfig { Title = "a", Theme = "dark" }));
        Assert.Equal("dark", Assert.Single(configs.ToList(e => e.Key.ToUpper() == "THEME")).Value);
        var first = configs.FirstOrDefaultByKey("Title");
        Assert.Equal("a", first.Value);
        // The delay makes the second save's UpdateAt strictly later, which the assertion below
        // relies on.
        await Task.Delay(20);
        Assert.Equal(2, await site.SaveAsync(new SiteConfig { Title = "b" }));
        var second = Fresh<IConfigService>(fixture).FirstOrDefaultByKey("Title");
        // The update keeps the row's Id and CreateAt and changes only the value and UpdateAt. The
        // count of two rows then shows that saving again updates rather than inserts.
        Assert.Equal(("b", first.Id, first.CreateAt), (second.Value, second.Id, second.CreateAt));
        Assert.True(second.UpdateAt > first.UpdateAt);
        Assert.Equal(2, configs.ToList(e => e.Key == "Title" || e.Key == "Theme").Count);

        // With a transaction already open on the repository's context, SaveAsync throws
        // InvalidOperationException. Disposing the uncommitted transaction rolls it back.
        using var transaction = await site.Repository.DbContext.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadUncommitted);
        await Assert.ThrowsAsync<InvalidOperationException>(() => site.SaveAsync(new SiteConfig()));
    }

    [Fact]
    public async Task Dict_items_page_by_dict_and_list_in_order_with_their_dict()
    {
        var dictId = Get<IDictService>().FirstOrDefault(e => e.Code == "NoticeLevel")!.Id;
        var items = Get<IDictItemService>();
        var page = await items.ToPageAsync(dictId, All);
        // The seeded NoticeLevel dict has three items.
        Assert.Equal(3, page.TotalCount);
        var ordered = items.ToList(e => e.DictId == dictId);
        // Listing returns the items ordered by SortNumber, with each item's Dict loaded;
        // FirstOrDefaultAsync loads the Dict as well.
        Assert.Equal(ordered.Select(e => e.SortNumber).Order(), ordered.Select(e => e.SortNumber));
        Assert.All(ordered, e => Assert.Equal("NoticeLevel", e.Dict!.Code));
        Assert.Equal("NoticeLevel", (await items.FirstOrDefaultAsync(e => e.Code == "High"))!.Dict!.Code);
    }

    [Fact]
    public void Localized_Required_message_names_the_field()
    {
        // A null key or code fails validation, and the message must contain the localized required
        // text that names the field.
        var error = Assert.Throws<ValidationException>(() => Get<IConfigService>().Add(new ConfigDto { Key = null! }));
        Assert.Contains("键不能为空", error.Message);
        error = Assert.Throws<ValidationException>(() => Get<IDictService>().Add(new DictDto { Code = null! }));
        Assert.Contains("编码不能为空", error.Message);
    }
}
