/*
 * Tests the generic EF repository against a SQLite in-memory database that is kept open for each
 * test instance. The constructor builds a service container with the context and AddEFRepository,
 * creates the schema, seeds items 1 to 3, and clears the change tracker, so each test starts from
 * three untracked rows. Assertions read back through separate contexts on the same connection
 * (Stored, StoredCount), so they see what reached the database rather than what the repository's
 * context tracks. The tests cover transactions, add-or-update, partial updates, set-based
 * ExecuteUpdate and ExecuteDelete, deletes, queries and paging.
 */
using Common.EntityFramework;
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services;
using Common.EntityFramework.Services.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Common.Tests.EntityFramework;

public class RepoItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Qty { get; set; }
    public string? Note { get; set; }
}

public class RepoTag
{
    public string Id { get; set; } = "";
}

public class RepoContext(DbContextOptions options) : Context(options)
{
    public DbSet<RepoItem> Items => Set<RepoItem>();
    public DbSet<RepoTag> Tags => Set<RepoTag>();
}

public sealed class RepositoryTests : IDisposable
{
    /// <summary>
    /// A ":memory:" SQLite database lives only while this connection stays open. The repository's
    /// context and the checking contexts all share it, and disposing it discards the data.
    /// </summary>
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    private readonly ServiceProvider _provider;
    private readonly IServiceScope _scope;
    private readonly IRepository<RepoContext, RepoItem> _repository;

    public RepositoryTests()
    {
        // Opened before EF touches it, so EF does not open and close it around each operation,
        // which would drop the in-memory database between steps.
        _connection.Open();
        _provider = new ServiceCollection()
            .AddDbContext<RepoContext>(o => o.UseSqlite(_connection))
            .AddEFRepository()
            .BuildServiceProvider();
        // The repository and its context are resolved from this scope, so Dispose releases them
        // with it.
        _scope = _provider.CreateScope();
        _repository = _scope.ServiceProvider.GetRequiredService<IRepository<RepoContext, RepoItem>>();
        _repository.DbContext.Database.EnsureCreated();
        _repository.Add([new RepoItem { Id = 1, Name = "a", Qty = 1, Note = "n1" }, new RepoItem { Id = 2, Name = "b", Qty = 2, Note = "n2" }, new RepoItem { Id = 3, Name = "c", Qty = 3 }]);
        // Detaches the seeded entities. Later calls attach new instances with keys 1 to 3, and EF
        // would refuse a second tracked instance of the same key.
        _repository.DbContext.ChangeTracker.Clear();
    }

    public void Dispose()
    {
        // Order matters here: the scope (and its context) goes first, then the provider, and the
        // connection (and with it the database) goes last.
        _scope.Dispose();
        _provider.Dispose();
        _connection.Dispose();
    }

    /// <summary>Reads the stored row through a fresh context, past the change tracker.</summary>
    private RepoItem Stored(int id)
    {
        // A new context with AsNoTracking reads the row as stored, unaffected by entries that the
        // repository's context still holds.
        using var context = new RepoContext(new DbContextOptionsBuilder().UseSqlite(_connection).Options);
        return context.Items.AsNoTracking().Single(e => e.Id == id);
    }

    private int StoredCount()
    {
        using var context = new RepoContext(new DbContextOptionsBuilder().UseSqlite(_connection).Options);
        return context.Items.Count();
    }

    [Fact]
    public void Transactions_commit_roll_back_and_join()
    {
        _repository.Begin();
        _repository.DbContext.Items.Add(new RepoItem { Id = 10, Name = "t" });
        // Commit saves the one pending added row and returns that count. The row count is then 3
        // seeded + 1 = 4.
        Assert.Equal(1, _repository.Commit());
        Assert.Equal(4, StoredCount());
        Assert.Null(_repository.DbContextTransaction);
        // With the transaction cleared by the first Commit, a second Commit has none and throws.
        Assert.Throws<ArgumentNullException>(() => _repository.Commit());

        _repository.Begin();
        // Add writes row 11 inside the open transaction, and Rollback undoes it, so the count
        // stays 4.
        _repository.Add(new RepoItem { Id = 11, Name = "r" });
        _repository.Rollback();
        Assert.Equal(4, StoredCount());
        // Drops the rolled-back entity's entry so the tracker matches the database again.
        _repository.DbContext.ChangeTracker.Clear();

        // The first call commits row 12. The second rolls back row 13 and rethrows the action's
        // exception, so 4 + 1 = 5 rows remain.
        _repository.ExecuteInTransaction(() => _repository.Add(new RepoItem { Id = 12, Name = "x" }));
        Assert.Throws<InvalidOperationException>(() => _repository.ExecuteInTransaction(() =>
        {
            _repository.Add(new RepoItem { Id = 13, Name = "y" });
            throw new InvalidOperationException();
        }));
        Assert.Equal(5, StoredCount());
        _repository.DbContext.ChangeTracker.Clear();

        // Without an open transaction, CommitOrRollback saves what the action added (row 14),
        // returns 1 and commits. If the action throws, row 15 is rolled back and the exception
        // propagates.
        Assert.Equal(1, _repository.CommitOrRollback(() => _repository.DbContext.Items.Add(new RepoItem { Id = 14, Name = "z" })));
        Assert.Throws<InvalidOperationException>(() => _repository.CommitOrRollback(() =>
        {
            _repository.DbContext.Items.Add(new RepoItem { Id = 15, Name = "w" });
            throw new InvalidOperationException();
        }));
        _repository.DbContext.ChangeTracker.Clear();

        // An open transaction is joined: nothing is committed until its owner commits or rolls back.
        using var outer = _repository.Begin();
        // Row 16 is saved inside the outer transaction, but the transaction stays open, as the
        // next assertion checks.
        _repository.CommitOrRollback(() => _repository.DbContext.Items.Add(new RepoItem { Id = 16, Name = "j" }));
        Assert.NotNull(_repository.DbContextTransaction);
        // Rolling back the outer transaction discards row 16. That leaves 3 seeded + 12 + 14 = 6
        // rows.
        _repository.Rollback();
        Assert.Equal(6, StoredCount());
    }

    [Fact]
    public async Task CommitOrRollbackAsync_commits_and_rolls_back()
    {
        // Row 20 is committed. Row 21, added by AddAsync before the throw, is rolled back, so the
        // count is 3 + 1 = 4.
        Assert.Equal(1, await _repository.CommitOrRollbackAsync(() => { _repository.DbContext.Items.Add(new RepoItem { Id = 20, Name = "a" }); return Task.CompletedTask; }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _repository.CommitOrRollbackAsync(async () =>
        {
            await _repository.AddAsync(new RepoItem { Id = 21, Name = "b" });
            throw new InvalidOperationException();
        }));
        Assert.Equal(4, StoredCount());
    }

    [Fact]
    public void AddOrUpdate_updates_existing_keys_and_inserts_new_ones()
    {
        // All three count: Id 1 is updated, Id 40 is inserted, and the item with Id left at 0 is
        // inserted with a key that SQLite generates. That gives 3 + 2 = 5 rows.
        Assert.Equal(3, _repository.AddOrUpdate([new RepoItem { Id = 1, Name = "A", Qty = 9 }, new RepoItem { Id = 40, Name = "d" }, new RepoItem { Name = "unset key" }]));
        Assert.Equal(5, StoredCount());
        Assert.Equal(("A", 9), (Stored(1).Name, Stored(1).Qty));
        Assert.Equal("d", Stored(40).Name);

        // GetRepository gives a repository for another entity set that shares the same context
        // instance, as the last assertion checks.
        var tags = _repository.GetRepository<RepoTag>();
        tags.AddOrUpdate(new RepoTag { Id = "t" });
        Assert.Equal(1, tags.Count(e => true));
        Assert.Same(_repository.DbContext, tags.DbContext);
    }

    [Fact]
    public void Update_by_names_expressions_and_values_leaves_other_columns()
    {
        // Only the named column is written, so Qty 100 is ignored and Note keeps "n1". Each update
        // is followed by clearing the tracker because the next call attaches another instance with
        // a key already used.
        _repository.Update(new RepoItem { Id = 1, Name = "A", Qty = 100 }, nameof(RepoItem.Name));
        Assert.Equal(("A", 1, "n1"), (Stored(1).Name, Stored(1).Qty, Stored(1).Note));
        _repository.DbContext.ChangeTracker.Clear();

        _repository.Update(new RepoItem { Id = 2, Qty = 20 }, e => e.Qty);
        Assert.Equal(("b", 20), (Stored(2).Name, Stored(2).Qty));
        _repository.DbContext.ChangeTracker.Clear();

        // Name and value pairs: the string "30" is converted to the int column, and null clears
        // Note.
        _repository.Update(new RepoItem { Id = 3 }, ("Qty", (object?)"30"), ("Note", null));
        Assert.Equal(("c", 30, null), (Stored(3).Name, Stored(3).Qty, Stored(3).Note));
        _repository.DbContext.ChangeTracker.Clear();

        _repository.Update(new RepoItem { Id = 3 }, (e => e.Name, (object?)"C"));
        Assert.Equal(("C", 30), (Stored(3).Name, Stored(3).Qty));
        _repository.DbContext.ChangeTracker.Clear();

        // UpdateWithout writes every property except the excluded one, so the null Note in the
        // instance is not stored.
        _repository.UpdateWithout(new RepoItem { Id = 1, Name = "AA", Qty = 7, Note = null }, e => e.Note);
        Assert.Equal(("AA", 7, "n1"), (Stored(1).Name, Stored(1).Qty, Stored(1).Note));
        _repository.DbContext.ChangeTracker.Clear();

        _repository.Update([new RepoItem { Id = 1, Name = "x" }, new RepoItem { Id = 2, Name = "y" }], nameof(RepoItem.Name));
        Assert.Equal(("x", "y"), (Stored(1).Name, Stored(2).Name));
    }

    [Fact]
    public void Update_by_predicate_with_values()
    {
        // Two rows match Id < 3. The long 5 is converted to int, and the key "Unknown", which
        // names no property, is skipped rather than refused.
        Assert.Equal(2, _repository.Update(e => e.Id < 3, new Dictionary<string, object?> { ["Qty"] = 5L, ["Unknown"] = 1 }));
        Assert.Equal((5, 5, 3), (Stored(1).Qty, Stored(2).Qty, Stored(3).Qty));
        // An empty set of values updates nothing and returns 0, even with a predicate that matches
        // every row.
        Assert.Equal(0, _repository.Update(e => true, new Dictionary<string, object?>()));
        Assert.Equal(1, _repository.Update(e => e.Id == 3, e => e.Note, "z"));
        Assert.Equal("z", Stored(3).Note);
        // A value that cannot be converted to the column type throws ArgumentException.
        Assert.Throws<ArgumentException>(() => _repository.Update(e => true, new Dictionary<string, object?> { ["Qty"] = "many" }));
    }

    [Fact]
    public void ExecuteUpdate_and_ExecuteDelete_run_in_the_database()
    {
        Assert.Equal(1, _repository.ExecuteUpdate(e => e.Id == 1, s => s.SetProperty(e => e.Qty, 11)));
        Assert.Equal(2, _repository.ExecuteUpdate(e => e.Id > 1, new Dictionary<string, object?> { ["Note"] = "m" }));
        // Unlike the predicate Update above, ExecuteUpdate refuses an unknown property name.
        Assert.Throws<ArgumentException>(() => _repository.ExecuteUpdate(e => true, new Dictionary<string, object?> { ["Nope"] = 1 }));
        Assert.Equal(1, _repository.ExecuteUpdate(e => e.Id == 2, (e => e.Name, "B")));
        // [3] gives the value of one key. Several keys go as a list of arrays, one array per key,
        // and an empty list updates nothing.
        Assert.Equal(1, _repository.ExecuteUpdate([3], (e => e.Qty, 33)));
        Assert.Equal(2, _repository.ExecuteUpdate(new List<object[]> { new object[] { 1 }, new object[] { 2 } }, new Dictionary<string, object?> { ["Qty"] = 0 }));
        Assert.Equal(0, _repository.ExecuteUpdate(new List<object[]>(), new Dictionary<string, object?> { ["Qty"] = 1 }));
        // Two values for RepoItem's single key column are refused.
        Assert.Throws<ArgumentException>(() => _repository.ExecuteUpdate([1, 2], (e => e.Qty, 1)));
        // Row 1 was set to 11 and then to 0 by the key-list update. Row 3 keeps Note "m" and Qty
        // 33 because that update only touched rows 1 and 2.
        Assert.Equal((11 * 0, "B", "m", 33), (Stored(1).Qty, Stored(2).Name, Stored(3).Note, Stored(3).Qty));

        Assert.Equal(1, _repository.ExecuteDelete(e => e.Id == 1));
        Assert.Equal(1, _repository.ExecuteDelete([2]));
        Assert.Equal(0, _repository.ExecuteDelete(new List<object[]>()));
        // 3 rows minus the two single deletes leaves 1; the empty key list removes none.
        Assert.Equal(1, StoredCount());
    }

    [Fact]
    public void Delete_by_key_entity_list_and_predicate()
    {
        // A key with no row deletes nothing and returns 0 rather than throwing.
        Assert.Equal(0, _repository.Delete([99]));
        Assert.Equal(1, _repository.Delete([1]));
        Assert.Equal(1, _repository.Delete(_repository.Find(2)!));
        _repository.Add([new RepoItem { Id = 4, Name = "d" }, new RepoItem { Id = 5, Name = "e" }]);
        // The new rows are detached, so the following ToList loads them afresh before they are
        // deleted as a list.
        _repository.DbContext.ChangeTracker.Clear();
        Assert.Equal(2, _repository.Delete(_repository.ToList(e => e.Id > 3)));
        Assert.Equal(1, _repository.Delete(e => e.Id == 3));
        // Rows 1, 2, 4, 5 and then 3 are removed, leaving none.
        Assert.Equal(0, StoredCount());
    }

    [Fact]
    public async Task Queries_and_pages()
    {
        Assert.Equal("b", _repository.Find(2)!.Name);
        Assert.True(_repository.Any(e => e.Qty == 3));
        Assert.Equal(2, _repository.Count(e => e.Qty > 1));
        Assert.Equal(3L, _repository.LongCount(e => true));
        // Ordered by Qty descending, the first row is Id 3. ToList with a count of 2 takes the top
        // two, 3 and 2.
        Assert.Equal(3, _repository.FirstOrDefault(e => true, e => e.Qty, isAsc: false)!.Id);
        Assert.Equal([3, 2], _repository.ToList(e => true, e => e.Qty, 2, isAsc: false).Select(e => e.Id));

        // Pages are numbered from 1: page 2 of size 2 over Ids 1 to 3 holds only Id 3, while
        // TotalCount still counts all 3 matches.
        var page = _repository.Paged(2, 2, e => true, e => e.Id);
        Assert.Equal((2, 2, 3), (page.PageNumber, page.PageSize, page.TotalCount));
        Assert.Equal([3], page.Items.Select(e => e.Id));
        // Page number 0 is reported as page 1, which here holds the first two items in descending
        // order, 3 and 2.
        var first = await _repository.PagedAsync(0, 2, e => e.Qty > 0, e => e.Id, isAsc: false);
        Assert.Equal((1, 3), (first.PageNumber, first.TotalCount));
        Assert.Equal([3, 2], first.Items.Select(e => e.Id));
    }
}
