/*
 * Exercises the frame's user-action, audit and cached-data services against SQLite databases. User
 * actions are checked for their loaded user and for pruning by age in days. A separate
 * audit-enabled database records each add and update of a dictionary row. The data service keeps
 * returning a stored query result under a key until asked to refresh. Reads go through one data
 * service from Get, while writes go through services from Fresh, so the cached reads see a write
 * only after a refresh.
 */
using Common.Frame.Dtos.Account;
using Common.Frame.Dtos.Frame;
using Common.Frame.Dtos.Trace;
using Common.Frame.Entities.Frame;
using Common.Frame.Extensions;
using Common.Frame.Services.Account.Interfaces;
using Common.Frame.Services.Cache.Interfaces;
using Common.Frame.Services.Frame.Interfaces;
using Common.Frame.Services.Trace.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Common.Tests.Frame;

[Collection("Frame")]
public class TraceCacheTests(FrameFixture fixture) : FrameTestBase(fixture)
{
    [Fact]
    public async Task UserActionService_carries_the_username_and_deletes_by_age()
    {
        var actions = Get<IUserActionService>();
        // Only UserId is given; the next assertion expects the service to load the User navigation
        // so that Username reads "Admin".
        actions.Add(new UserActionDto { UserId = "Admin", Controller = "Home", Action = "Index" });
        var action = Assert.Single(actions.ToList(e => true));
        Assert.Equal(("Admin", "Home"), (action.User!.Username, action.Controller));
        // A row stored moments ago survives DeleteDayAsync(1) but is removed by
        // DeleteDayAsync(-1), which is how a cutoff measured in days from now would behave.
        Assert.Equal(0, await actions.DeleteDayAsync(1));
        Assert.Equal(1, await actions.DeleteDayAsync(-1));
        actions.Add(new UserActionDto { UserId = "Admin", Controller = "Home" });
        // DeleteAllAsync returns the number of rows removed, and only the second add remains at
        // this point.
        Assert.Equal(1, await actions.DeleteAllAsync());
    }

    [Fact]
    public async Task DataAuditInterceptor_records_adds_and_updates()
    {
        // Builds a separate provider on its own SQLite file with auditing turned on, so audit rows
        // stay out of the shared frame database.
        var option = FrameFixture.SqliteOption(Path.Combine(fixture.Folder, "audit.db"));
        option.Database.EnableDataAudit = true;
        using var provider = FrameFixture.Register(option).BuildServiceProvider();
        // UseFrameDatabase runs in its own short-lived scope before the working scope is created.
        using (var seed = provider.CreateScope())
            seed.UseFrameDatabase();
        using var scope = provider.CreateScope();
        var audits = scope.ServiceProvider.GetRequiredService<IDataAuditService>();
        // Cleared first so that the single-row assertions below count only what this test causes.
        await audits.DeleteAllAsync();
        var dicts = scope.ServiceProvider.GetRequiredService<IDictService>();
        dicts.Add(new DictDto { Id = "d", Code = "Color", Name = "Old" });
        var added = Assert.Single(audits.ToList(e => true));
        // The audit names the table, the EF entity state and, as CurrentAction, the string form of
        // the test assembly.
        Assert.Equal(("frame_dict", "Added", typeof(TraceCacheTests).Assembly.ToString()), (added.TableName, added.EntityState, added.CurrentAction));
        Assert.Contains("Old", added.CurrentValue);
        // An add has no prior state, so OriginalValue stays null.
        Assert.Null(added.OriginalValue);

        // Each change runs in a new scope, while audits stays on the first scope and still sees
        // rows written from the others through the same database file.
        using var update = provider.CreateScope();
        var dict = update.ServiceProvider.GetRequiredService<IDictService>();
        // The expression-based update changes only Name and is expected to log one Modified row
        // whose original snapshot still holds "Old".
        dict.Update(e => e.Id == "d", (e => e.Name!, "New"));
        var modified = Assert.Single(audits.ToList(e => e.EntityState == "Modified"));
        Assert.Contains("Old", modified.OriginalValue);
        Assert.Contains("New", modified.CurrentValue);

        using var rename = provider.CreateScope();
        // A DTO-based update of the same row; the assertions check that OriginalValue holds the
        // stored "New" and not the incoming "Renamed".
        await rename.ServiceProvider.GetRequiredService<IDictService>().UpdateAsync(new DictDto { Id = "d", Code = "Color", Name = "Renamed" });
        var renamed = Assert.Single(audits.ToList(e => e.EntityState == "Modified" && e.CurrentValue!.Contains("Renamed")));
        Assert.Contains("\"New\"", renamed.OriginalValue);
        Assert.DoesNotContain("Renamed", renamed.OriginalValue);
        Assert.Equal(0, await audits.DeleteDayAsync(1));
        // Three rows exist by now: one add and two updates.
        Assert.Equal(3, await audits.DeleteAllAsync());
        // Points the static ServiceExtension.FrameOption back at the shared frame.db, so later
        // tests in the Frame collection do not keep the audit database's option.
        ServiceExtension.FrameOption = FrameFixture.SqliteOption(Path.Combine(fixture.Folder, "frame.db"));
    }

    [Fact]
    public async Task DataService_serves_the_cache_until_refresh()
    {
        var data = Get<IDataService>();
        // First read under the "dicts" key; the rest of the test relies on this result being kept
        // under that key.
        var before = data.GetToList<DictDto, DictEntity>("dicts", e => e.Code == "NoticeType");
        var dict = Fresh<IDictService>(fixture);
        var changed = dict.FirstOrDefault(before[0].Id)!;
        changed.Name = "Changed";
        // Written through a separate service instance, so the copy held under "dicts" is now
        // stale.
        dict.Update(changed);
        // Without refresh, the async read still returns the old name, so the sync and async paths
        // share the same cache entry.
        Assert.Equal(before[0].Name, (await data.GetToListAsync<DictDto, DictEntity>("dicts", e => e.Code == "NoticeType")).Single().Name);
        // refresh: true goes back to the database and returns the changed name.
        Assert.Equal("Changed", data.GetToList<DictDto, DictEntity>("dicts", e => e.Code == "NoticeType", refresh: true).Single().Name);

        // A miss under "late" returns null, and the async read below still finds the row added
        // afterwards, so this empty result is not served again.
        Assert.Null(data.GetFirstOrDefault<DictDto, DictEntity>("late", e => e.Code == "Late"));
        Fresh<IDictService>(fixture).Add(new DictDto { Code = "Late", Name = "L" });
        Assert.Equal("L", (await data.GetFirstOrDefaultAsync<DictDto, DictEntity>("late", e => e.Code == "Late")).Name);

        Fresh<IConfigService>(fixture).Add([new ConfigDto { Key = "Title", Value = "T" }, new ConfigDto { Key = "Theme", Value = "dark" }]);
        // Config rows are bound onto SiteConfig properties whose names match their Key.
        var site = data.GetConfigToDto<SiteConfig>("site");
        Assert.Equal(("T", "dark"), (site.Title, site.Theme));
        // The first argument is the cache key and the second is the config key; a missing config
        // key gives null rather than an exception.
        Assert.Equal("dark", await data.GetConfigToValueAsync("theme", "Theme"));
        Assert.Null(await data.GetConfigToValueAsync("none", "Missing"));
    }
}
