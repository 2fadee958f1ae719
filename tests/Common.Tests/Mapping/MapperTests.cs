/*
 * Tests the Mapper extension methods on a small graph of author, book, order, notice and node
 * classes and their DTOs. The tests cover plain mapping, assigning onto existing objects, and
 * ProjectTo over in-memory queryables and a real SQLite context. They also cover the options that
 * shape each run. Entity and DTO pairs mostly share property names, so default matching applies;
 * AuthorName, ReaderNoticeDto and SnakeDto need flattening, nested rules or flexible names. Order
 * builds one fully populated MapOrder reused by several tests, and MapContextDb gives EF Core an
 * author-to-book relationship for query translation.
 */
using System.Linq.Expressions;
using Common.Mapping;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Common.Tests.Mapping;

/// <summary>
/// Kept parallel by name with the DTOs; BookDto.AuthorName has no match on MapBook and is expected
/// to be filled by flattening Author.Name.
/// </summary>
public class MapAuthor { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public List<MapBook> Books { get; set; } = []; }
public class MapBook { public string Id { get; set; } = ""; public string Title { get; set; } = ""; public int Pages { get; set; } public string? AuthorId { get; set; } public MapAuthor? Author { get; set; } }
public class MapOrder { public string Id { get; set; } = ""; public MapAuthor? Customer { get; set; } public List<MapBook> Lines { get; set; } = []; public MapBook[] Extra { get; set; } = []; public Dictionary<string, MapBook> ByCode { get; set; } = []; public string? Note { get; set; } }
public class AuthorDto { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public List<BookDto> Books { get; set; } = []; }
public class BookDto { public string Id { get; set; } = ""; public string Title { get; set; } = ""; public int Pages { get; set; } public string? AuthorId { get; set; } public string? AuthorName { get; set; } }
public class OrderDto { public string Id { get; set; } = ""; public AuthorDto? Customer { get; set; } public List<BookDto> Lines { get; set; } = []; public BookDto[] Extra { get; set; } = []; public Dictionary<string, BookDto> ByCode { get; set; } = []; public string? Note { get; set; } }
public class MapNotice { public string Id { get; set; } = ""; public string Title { get; set; } = ""; }
/// <summary>
/// MapReader holds its title on the Notice navigation while ReaderNoticeDto is flat, so a Nested
/// rule is needed to reach Id and Title.
/// </summary>
public class MapReader { public string Id { get; set; } = ""; public string UserId { get; set; } = ""; public bool IsRead { get; set; } public string NoticeId { get; set; } = ""; public MapNotice? Notice { get; set; } }
public class ReaderNoticeDto { public string Id { get; set; } = ""; public string Title { get; set; } = ""; public string? UserId { get; set; } public bool IsRead { get; set; } }
public class MapAction { public string Id { get; set; } = ""; public string? UserId { get; set; } public MapAuthor? User { get; set; } }
public class ActionDto { public string Id { get; set; } = ""; public string? UserId { get; set; } public AuthorDto? User { get; set; } }
/// <summary>
/// A snake_case property used to check that names only match across casing and underscores when
/// FlexibleNames is set.
/// </summary>
public class SnakeDto { public string? author_name { get; set; } public string? Id { get; set; } }
/// <summary>
/// A self-referencing node used for both the depth limit and cycle handling.
/// </summary>
public class MapNode { public string Name { get; set; } = ""; public MapNode? Next { get; set; } }
public class NodeDto { public string Name { get; set; } = ""; public NodeDto? Next { get; set; } }

/// <summary>
/// Minimal context; EF pairs MapBook.AuthorId with Author by convention, which gives ProjectTo a
/// navigation to translate.
/// </summary>
public class MapContextDb(DbContextOptions options) : DbContext(options)
{
    public DbSet<MapAuthor> Authors => Set<MapAuthor>();
    public DbSet<MapBook> Books => Set<MapBook>();
}

public class MapperTests
{
    /// <summary>
    /// Fills every kind of member the mapper handles: scalar, nested object, list, array and
    /// dictionary.
    /// </summary>
    private static MapOrder Order() => new()
    {
        Id = "o1",
        Note = "n",
        Customer = new MapAuthor { Id = "a1", Name = "Ann", Books = [new MapBook { Id = "b1", Title = "T1" }] },
        Lines = [new MapBook { Id = "b2", Title = "T2", Pages = 2 }, new MapBook { Id = "b3", Title = "T3", Pages = 3 }],
        Extra = [new MapBook { Id = "b4", Title = "T4" }],
        ByCode = new() { ["x"] = new MapBook { Id = "b5", Title = "T5" } },
    };

    [Fact]
    public void Map_graph_with_nested_objects_and_collections()
    {
        var dto = Order().Map<OrderDto>()!;
        Assert.Equal("o1", dto.Id);
        Assert.Equal("Ann", dto.Customer!.Name);
        Assert.Equal("T1", Assert.Single(dto.Customer.Books).Title);
        Assert.Equal(["T2", "T3"], dto.Lines.Select(e => e.Title));
        Assert.Equal(3, dto.Lines[1].Pages);
        Assert.Equal("T4", Assert.Single(dto.Extra).Title);
        Assert.Equal("T5", dto.ByCode["x"].Title);
        // Collections also map at the top level, not only as members.
        var list = new List<MapBook> { new() { Id = "1", Title = "A" } }.Map<List<BookDto>>()!;
        Assert.Equal("A", Assert.Single(list).Title);
    }

    [Fact]
    public void Map_of_null_and_to_runtime_type()
    {
        Assert.Null(((object?)null).Map<OrderDto>());
        // The non-generic overload takes the target type at runtime and returns object, so the
        // result is type-checked.
        var mapped = Mapper.Map(new MapBook { Title = "R" }, typeof(BookDto));
        Assert.Equal("R", Assert.IsType<BookDto>(mapped).Title);
    }

    [Fact]
    public void Assign_onto_existing_target_and_CopyValues()
    {
        var target = new ReaderNoticeDto { Id = "old", Title = "old", UserId = "stays" };
        // Assign writes matching members into an existing object; UserId has no counterpart on
        // MapNotice, so it keeps "stays".
        Mapper.Assign(target, new MapNotice { Id = "new", Title = "new" });
        Assert.Equal(("new", "new", "stays"), (target.Id, target.Title, target.UserId));

        // CopyValues is expected to copy only scalar members: Customer stays null and Lines stays
        // at its initial empty list.
        var copy = Mapper.CopyValues<MapOrder, OrderDto>(Order());
        Assert.Equal(("o1", "n"), (copy.Id, copy.Note));
        Assert.Null(copy.Customer);
        Assert.Empty(copy.Lines);
    }

    [Fact]
    public void Nested_Keep_and_Expand_rules_through_ProjectTo()
    {
        var readers = new[] { new MapReader { Id = "r1", UserId = "u1", IsRead = true, Notice = new MapNotice { Id = "n1", Title = "Hello" } } }.AsQueryable();
        // Nested("Notice") lifts Notice's Id and Title into the DTO, and Keep takes UserId and
        // IsRead from the reader itself; the expected Id "n1" shows the nested Id wins over the
        // reader's own "r1".
        var dto = readers.ProjectTo<ReaderNoticeDto>(o => o.Configure<MapReader, ReaderNoticeDto>().Nested("Notice").Keep("UserId", "IsRead")).Single();
        Assert.Equal(("n1", "Hello", "u1", true), (dto.Id, dto.Title, dto.UserId, dto.IsRead));

        var actions = new[] { new MapAction { Id = "x", UserId = "a1", User = new MapAuthor { Id = "a1", Name = "Ann" } } }.AsQueryable();
        // Expand with the member path e => e.Name projects only Name into User, so User.Id stays
        // at its default empty string.
        var action = actions.ProjectTo<ActionDto>(o => o.Configure<MapAction, ActionDto>().Expand(e => e.User, e => e.User, e => e.Name)).Single();
        Assert.Equal(("x", "a1", "Ann", ""), (action.Id, action.UserId, action.User!.Name, action.User.Id));
        // An engine whose configuration ignores Id; the per-call options passed with it to
        // ProjectTo are applied on top.
        var engine = Mapper.Create(e => e.Configure<MapAction, ActionDto>(b => b.Ignore("Id")));
        var unread = actions.ProjectTo<ActionDto>(engine, o => o.Configure<MapAction, ActionDto>().Expand(e => e.User, e => e.User, e => e.Name).When(e => e.UserId == null, e => e.User)).Single();
        // Id comes out empty because of the engine's Ignore, while UserId still maps.
        Assert.Equal(("", "a1", null), (unread.Id, unread.UserId, unread.User));
    }

    [Fact]
    public void Predicate_on_dto_maps_to_entity_predicate()
    {
        Expression<Func<BookDto, bool>> dtoPredicate = e => e.Title.StartsWith("T") && e.Pages > 2;
        // Mapping an expression rewrites the DTO lambda's parameter and members onto MapBook, so
        // the predicate can filter entity queries.
        var predicate = Mapper.Map<Expression<Func<MapBook, bool>>>(dtoPredicate)!;
        var books = new[] { new MapBook { Title = "T1", Pages = 1 }, new MapBook { Title = "T3", Pages = 3 }, new MapBook { Title = "X", Pages = 9 } };
        // T1 fails Pages > 2 and X fails the prefix test, leaving only T3.
        Assert.Equal(["T3"], books.AsQueryable().Where(predicate).Select(e => e.Title));
    }

    [Fact]
    public void ProjectTo_over_sqlite_with_navigation_and_MaxItems()
    {
        // An in-memory SQLite database lives only while its connection stays open, so the
        // connection is opened first and handed to the context.
        using var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using var db = new MapContextDb(new DbContextOptionsBuilder().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        db.Authors.Add(new MapAuthor { Id = "a1", Name = "Ann", Books = [new() { Id = "b1", Title = "T1" }, new() { Id = "b2", Title = "T2" }] });
        db.SaveChanges();

        var book = db.Books.OrderBy(e => e.Id).ProjectTo<BookDto>().First();
        // AuthorName is flattened from the Author navigation, which the projection has to
        // translate into a join.
        Assert.Equal(("T1", "a1", "Ann"), (book.Title, book.AuthorId, book.AuthorName));
        var author = db.Authors.ProjectTo<AuthorDto>().Single();
        Assert.Equal(2, author.Books.Count);
        // MaxItems(1) caps each projected collection, so two books become one.
        Assert.Single(new[] { new MapAuthor { Books = [new(), new()] } }.AsQueryable().ProjectTo<AuthorDto>(o => o.MaxItems(1)).Single().Books);
    }

    [Fact]
    public void Null_modes()
    {
        var target = new OrderDto { Note = "old" };
        // IgnoreNulls skips null source values and leaves "old"; OverwriteNulls then copies the
        // null across.
        Mapper.Assign(target, new MapOrder { Note = null }, o => o.IgnoreNulls());
        Assert.Equal("old", target.Note);
        Mapper.Assign(target, new MapOrder { Note = null }, o => o.OverwriteNulls());
        Assert.Null(target.Note);
    }

    [Fact]
    public void Collections_merge_or_replace_and_keep_or_remove_missing()
    {
        var first = new BookDto { Title = "a" };
        var target = new OrderDto { Lines = [first, new BookDto { Title = "b" }, new BookDto { Title = "c" }] };
        // By default collections merge: target items are updated in place by position and items
        // past the source count are removed, so first survives with its title now "A".
        Mapper.Assign(target, new MapOrder { Lines = [new MapBook { Title = "A" }] });
        Assert.Same(first, Assert.Single(target.Lines));
        Assert.Equal("A", first.Title);

        target.Lines.Add(new BookDto { Title = "z" });
        // After the add, the target is [A, z]; KeepMissingCollections keeps items past the source
        // length, so B updates the first item and z stays.
        Mapper.Assign(target, new MapOrder { Lines = [new MapBook { Title = "B" }] }, o => o.KeepMissingCollections());
        Assert.Equal(["B", "z"], target.Lines.Select(e => e.Title));

        var lines = target.Lines;
        // ReplaceCollections builds a new list of new item objects instead of updating the old
        // ones.
        Mapper.Assign(target, new MapOrder { Lines = [new MapBook { Title = "C" }] }, o => o.ReplaceCollections());
        Assert.NotSame(lines, target.Lines);
        Assert.NotSame(first, Assert.Single(target.Lines));

        var many = new MapOrder { Lines = [new() { Title = "1" }, new() { Title = "2" }, new() { Title = "3" }] };
        // MaxItems(2) truncates three lines to two, and a limit of zero is rejected with
        // ArgumentOutOfRangeException.
        Assert.Equal(2, Mapper.Map<OrderDto>(many, o => o.MaxItems(2))!.Lines.Count);
        Assert.Throws<ArgumentOutOfRangeException>(() => Mapper.Map<OrderDto>(many, o => o.MaxItems(0)));
    }

    [Fact]
    public void Depth_limit_stops_a_cycle()
    {
        var node = new MapNode { Name = "a", Next = new MapNode { Name = "b", Next = new MapNode { Name = "c" } } };
        var cycle = new MapNode { Name = "x" };
        cycle.Next = cycle;
        // Depth(2) maps the root and one level below, so a maps with b, and c is dropped.
        var shallow = Mapper.Map<NodeDto>(node, o => o.Depth(2))!;
        Assert.Equal("b", shallow.Next!.Name);
        Assert.Null(shallow.Next.Next);
        // With no depth limit, the self-loop maps to a DTO whose Next is itself, so an already
        // mapped source object reuses its mapped instance.
        var looped = Mapper.Map<NodeDto>(cycle)!;
        Assert.Same(looped, looped.Next);
    }

    [Fact]
    public void FlexibleNames_and_Ignore_Only()
    {
        // By default author_name does not match AuthorName.
        Assert.Null(Mapper.Map<SnakeDto>(new BookDto { AuthorName = "Ann" })!.author_name);
        Assert.Equal("Ann", Mapper.Map<SnakeDto>(new BookDto { AuthorName = "Ann" }, o => o.FlexibleNames())!.author_name);

        // Ignore drops Title, leaving its initial empty string; Only maps just Title, so Id and
        // Pages keep their defaults.
        var ignored = Mapper.Map<BookDto>(new MapBook { Id = "1", Title = "T", Pages = 3 }, o => o.Ignore("Title"))!;
        Assert.Equal(("1", "", 3), (ignored.Id, ignored.Title, ignored.Pages));
        var only = Mapper.Map<BookDto>(new MapBook { Id = "1", Title = "T", Pages = 3 }, o => o.Only("Title"))!;
        Assert.Equal(("", "T", 0), (only.Id, only.Title, only.Pages));
        // The typed Configure form names the ignored member with an expression instead of a
        // string.
        var configured = Mapper.Map<BookDto>(new MapBook { Id = "1", Title = "T" }, o => o.Configure<MapBook, BookDto>().Ignore(e => e.Id))!;
        Assert.Equal(("", "T"), (configured.Id, configured.Title));
    }
}
