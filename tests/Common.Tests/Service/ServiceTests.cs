/*
 * Runs an audited CRUD service end to end against an in-memory SQLite database. Each test instance
 * builds a DI container with an audit interceptor, the validator and the service, creates the
 * schema, signs in a user through Thread.CurrentPrincipal and seeds items a, b and c with
 * quantities 1, 2 and 3. The tests check validation rule sets, partial and bulk writes,
 * add-or-update, enable and disable, audit stamps, and paging, including raw SQL built by
 * SqlHelper. Clear detaches tracked entities between steps, so each later write and Stored read
 * goes to the database.
 */
using System.Security.Claims;
using Common.AspNetCore.Helpers;
using Common.AspNetCore.Models;
using Common.EntityFramework.Extensions;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Dtos.Validators;
using Common.Service.Entities;
using Common.Service.Entities.Types;
using Common.Service.Interceptors;
using Common.Service.Pager;
using Common.Service.Pager.Helper;
using Common.Service.Pager.Models;
using Common.Service.Service;
using Common.Service.Services.Interfaces;
using FluentValidation;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Common.Tests.Service;

/// <summary>
/// Test entity; Id, IsEnable and the create and update stamps the tests read come from AuditEntity.
/// </summary>
public class SvcItem : AuditEntity
{
    public string Name { get; set; } = "";
    public int Qty { get; set; }
    public string? Tag { get; set; }
}

public class SvcItemDto : AuditDto
{
    public string Name { get; set; } = "";
    public int Qty { get; set; }
    public string? Tag { get; set; }
}

/// <summary>
/// Table mapping for SvcItem.
/// </summary>
public class SvcItemType : AuditEntityType<SvcItem>
{
    public override void Configure(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<SvcItem> builder)
    {
        // Runs the base configuration before naming the table svc_item, which the raw SQL in the
        // paging test selects from.
        base.Configure(builder);
        builder.ToTable("svc_item");
    }
}

public class SvcItemDtoValidator : AuditDtoValidator<SvcItemDto>
{
    public SvcItemDtoValidator()
    {
        // This rule sits outside any rule set; the tests expect it to block Add and Update but not
        // Delete.
        RuleFor(x => x.Name).NotEmpty().WithMessage("{0} is required", "Name");
        // Each job has its own set: Qty must be at least 0 on Add, under 1000 on Update, and Tag
        // must not be "locked" on Delete.
        RuleSet("Add", () => RuleFor(x => x.Qty).GreaterThanOrEqualTo(0));
        RuleSet("Update", () => RuleFor(x => x.Qty).LessThan(1000));
        RuleSet("Delete", () => RuleFor(x => x.Tag).NotEqual("locked"));
    }
}

public class SvcContext(DbContextOptions options) : AuditContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder) => modelBuilder.ApplyConfiguration(new SvcItemType());
}

public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// A SQLite in-memory database lives only while its connection is open, so this one connection
    /// is kept open for the whole test and shared by the context.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly ServiceProvider _provider;
    private readonly IAuditService<SvcContext, SvcItem, SvcItemDto> _service;

    public ServiceTests()
    {
        _connection.Open();
        _provider = new ServiceCollection()
            .AddDbContext<SvcContext>(o => o.UseSqlite(_connection).AddInterceptors(new AuditInterceptor()))
            .AddEFRepository()
            .AddScoped<IValidator<SvcItemDto>, SvcItemDtoValidator>()
            .AddScoped<IAuditService<SvcContext, SvcItem, SvcItemDto>, AuditService<SvcContext, SvcItem, SvcItemDto>>()
            .BuildServiceProvider();
        // The resolved service and its DbContext are kept for the whole test, so every call shares
        // one change tracker.
        _service = _provider.CreateScope().ServiceProvider.GetRequiredService<IAuditService<SvcContext, SvcItem, SvcItemDto>>();
        _service.Repository.DbContext.Database.EnsureCreated();
        // Signing in before seeding makes the interceptor stamp CreateBy as "tester", which
        // AuditInterceptor_stamps_add_and_update checks.
        SignIn("tester");
        _service.Add([Dto("a", 1), Dto("b", 2), Dto("c", 3)]);
        Clear();
    }

    public void Dispose()
    {
        // Clears the user so it does not carry over to later work on this thread.
        Thread.CurrentPrincipal = null;
        _provider.Dispose();
        _connection.Dispose();
    }

    /// <summary>
    /// The tests expect the audit interceptor to take UpdateBy from this principal's identity id.
    /// </summary>
    internal static void SignIn(string id) => Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(IdentityHelper.ToClaims(new UserIdentity { Id = id })));

    /// <summary>
    /// The id defaults to the name, so Dto("a", 1) targets row a; passing an id lets the name
    /// differ, as in Dto("", 3, "c").
    /// </summary>
    private static SvcItemDto Dto(string name, int qty, string? id = null) => new() { Id = id ?? name, Name = name, Qty = qty };

    private void Clear() => _service.Repository.DbContext.ChangeTracker.Clear();

    /// <summary>
    /// A no-tracking read shows what was saved rather than a cached instance.
    /// </summary>
    private SvcItem Stored(string id) => _service.Repository.SetAsNoTracking.Single(e => e.Id == id);

    [Fact]
    public void Rule_sets_run_per_job_and_stop_the_write()
    {
        var error = Assert.Throws<ValidationException>(() => _service.Add(Dto("", 5, "x")));
        Assert.Contains("Name is required", error.Message);
        Assert.Throws<ValidationException>(() => _service.Add(Dto("x", -1)));
        Assert.Throws<ValidationException>(() => _service.Update(Dto("a", 1000)));
        Assert.Throws<ValidationException>(() => _service.Update(Dto("", 1, "a")));
        // Still three rows, and a still has Qty 1, so each failed validation threw before anything
        // was saved.
        Assert.Equal(3, _service.ToList(e => true).Count);
        Assert.Equal(1, Stored("a").Qty);

        var locked = Dto("b", 2);
        locked.Tag = "locked";
        Assert.Throws<ValidationException>(() => _service.Delete(locked));
        // Delete runs only its own set, so a blank name does not block it.
        Assert.Equal(1, _service.Delete(Dto("", 3, "c")));
        Assert.Equal(0, _service.Add(new List<SvcItemDto>()));
        Assert.Equal(0, _service.Update(new List<SvcItemDto>()));
        // An unknown id throws instead of returning 0.
        Assert.Throws<ArgumentNullException>(() => _service.Delete("missing"));
        Assert.Equal(1, _service.Delete("a"));
        Assert.False(_service.Any(e => e.Id == "a"));
    }

    [Fact]
    public async Task Partial_updates_and_deletes()
    {
        var dto = _service.FirstOrDefault("a")!;
        dto.Name = "A";
        dto.Qty = 100;
        Clear();
        // Only Qty is written: Qty becomes 100 while Name stays "a".
        _service.Update(dto, e => e.Qty);
        Assert.Equal(("a", 100), (Stored("a").Name, Stored("a").Qty));
        Clear();

        // Matches b and c only, because a now has Qty 100.
        Assert.Equal(2, await _service.UpdateAsync(e => e.Qty == 2 || e.Qty == 3, (e => e.Tag!, "t")));
        Assert.Equal(("t", "t", null), (Stored("b").Tag, Stored("c").Tag, Stored("a").Tag));

        var b = (await _service.FirstOrDefaultAsync("b"))!;
        b.Name = "B";
        b.Qty = 20;
        Clear();
        // Writes every property except Qty, so Name becomes "B" and Qty stays 2.
        _service.UpdateWithout(b, e => e.Qty);
        Assert.Equal(("B", 2), (Stored("b").Name, Stored("b").Qty));
        Clear();

        // Removes b and c, the two rows tagged "t"; a keeps the name "a" from the partial update.
        Assert.Equal(2, _service.ExecuteDelete(e => e.Tag == "t"));
        Assert.True(await _service.AnyAsync(e => e.Name == "a"));
        Assert.Null(_service.FirstOrDefault(e => e.Name == "c"));
    }

    [Fact]
    public async Task AddOrUpdate_and_Enable_Disable_stamp_the_current_user()
    {
        // A blank id counts as new, so the DTO is added as row d.
        Assert.Equal(1, _service.AddOrUpdate(" ", Dto("d", 4, "d")));
        Clear();
        var update = Dto("changed", 9, "ignored");
        // An existing id updates that row and overwrites the DTO's Id with it, so the count stays
        // at four.
        Assert.Equal(1, await _service.AddOrUpdateAsync("d", update));
        Assert.Equal("d", update.Id);
        Assert.Equal("changed", Stored("d").Name);
        Assert.Equal(4, _service.ToList(e => true).Count);

        var before = Stored("a").UpdateAt;
        // Switching user shows Disable and Enable restamp UpdateBy and UpdateAt.
        SignIn("admin");
        Assert.Equal(1, _service.Disable("a"));
        var disabled = Stored("a");
        Assert.False(disabled.IsEnable);
        Assert.True(disabled.UpdateAt > before);
        Assert.Equal("admin", disabled.UpdateBy);
        Assert.Equal(1, _service.Enable("a"));
        Assert.True(Stored("a").UpdateAt > disabled.UpdateAt);

        Assert.Equal(2, await _service.DisableAsync(["b", "c"]));
        Assert.Equal((false, false, true), (Stored("b").IsEnable, Stored("c").IsEnable, Stored("a").IsEnable));
        // Qty 2 and 3 match b and c; a has Qty 1 and stays as it is.
        Assert.Equal(2, _service.Enable(e => e.Qty > 1 && e.Qty < 5));
        Assert.True(Stored("b").IsEnable && Stored("c").IsEnable);
        Assert.Equal(0, _service.Enable(new List<string>()));
    }

    [Fact]
    public void AuditInterceptor_stamps_add_and_update()
    {
        var added = Stored("a");
        Assert.Equal("tester", added.CreateBy);
        // On add, both timestamps hold the same value.
        Assert.Equal(added.CreateAt, added.UpdateAt);
        Assert.True(added.CreateAt > DateTime.Now.AddMinutes(-1));

        SignIn("editor");
        var dto = _service.FirstOrDefault("a")!;
        dto.Qty = 7;
        Clear();
        _service.Update(dto);
        var updated = Stored("a");
        Assert.Equal(("tester", "editor"), (updated.CreateBy, updated.UpdateBy));
        Assert.True(updated.UpdateAt >= added.UpdateAt);

        // A DTO built from a form carries no create stamps; the stored ones stay.
        var stored = Stored("b");
        _service.Update(Dto("form", 8, "b"));
        // Compared with the snapshot taken before the update.
        Assert.Equal((stored.CreateBy, stored.CreateAt, "editor"), (Stored("b").CreateBy, Stored("b").CreateAt, Stored("b").UpdateBy));
    }

    [Fact]
    public async Task Pages_through_the_service()
    {
        // Qty descending orders c, b, a; with size 2, page 2 holds only a, and 3 rows give 2
        // pages.
        var page = new Page { Number = 2, Size = 2, Order = [new Order { Field = "Qty", Sequence = OrderSequence.DESC }] };
        var result = await _service.ToPageAsync(page);
        Assert.Equal((2, 2, 3, 2), (result.PageNumber, result.PageSize, result.TotalCount, result.PageCount));
        Assert.Equal(["a"], result.Data.Select(e => e.Name));
        Assert.Equal(["b"], _service.GetPage(new Page { Where = [new Where { Field = "Name", Operator = WhereOperator.Equal, Value = "b" }] }).Select(e => e.Name));

        // A page past the end keeps its number and total but returns no rows.
        var past = _service.ToPage(new Page { Number = 9, Size = 2 });
        Assert.Equal((3, 0, 9), (past.TotalCount, past.Count, past.PageNumber));
        // Number 0 and Size -1 become 1 and 10, so all three rows come back.
        var normalised = _service.ToPage(new Page { Number = 0, Size = -1 });
        Assert.Equal((1, 10, 3), (normalised.PageNumber, normalised.PageSize, normalised.Count));

        var parameters = new List<object>();
        // Builds Name IN (a, c) OR Qty > 1 and collects the values into parameters, then adds
        // ORDER BY Qty DESC; a and c match by name and b by quantity.
        var sql = SqlHelper.ParserOrders(SqlHelper.ParserWheres("SELECT * FROM svc_item", [new Where { Field = "Name", Operator = WhereOperator.In, Value = "a,c" }, new Where { Field = "Qty", Operator = WhereOperator.Greater, Value = "1", Logic = WhereLogic.Or }], parameters), [new Order { Field = "Qty", Sequence = OrderSequence.DESC }]);
        // The collected values are spread into the FromSqlRaw argument array.
        Assert.Equal(["c", "b", "a"], _service.Repository.DbContext.Set<SvcItem>().FromSqlRaw(sql, [.. parameters]).AsEnumerable().Select(e => e.Name));
    }
}
