/*
 * Tests the pager helpers on three in-memory rows. GetPage applies Where filters and multi-field
 * Order, ToPage with MapPageList pages the rows and maps them to a view type, and SqlHelper turns
 * the same Where and Order models into SQL text with positional parameters. Names runs a Page
 * holding only filters and returns the matching names in source order; W builds one filter with
 * And logic by default. Fields are given as strings, including dotted paths through Parent, and
 * values are strings converted to the field's type.
 */
using Common.Service.Pager;
using Common.Service.Pager.Helper;
using Common.Service.Pager.Models;
using Xunit;

namespace Common.Tests.Service;

public class PagerRow
{
    public string Name { get; set; } = "";
    public int Qty { get; set; }
    public DateTime At { get; set; }
    public PagerRow? Parent { get; set; }
}

public class PagerView
{
    public string Name { get; set; } = "";
    public int Qty { get; set; }
}

public class PagerTests
{
    /// <summary>
    /// alpha and gamma share parent p1 while beta and gamma share Qty 2, so combined filters give
    /// different results for And and Or.
    /// </summary>
    private static readonly PagerRow[] Rows =
    [
        new() { Name = "alpha", Qty = 1, At = new DateTime(2024, 1, 1), Parent = new PagerRow { Name = "p1" } },
        new() { Name = "beta", Qty = 2, At = new DateTime(2024, 2, 1), Parent = new PagerRow { Name = "p2" } },
        new() { Name = "gamma", Qty = 2, At = new DateTime(2024, 3, 1), Parent = new PagerRow { Name = "p1" } },
    ];

    private static string[] Names(params Where[] wheres) => Rows.AsQueryable().GetPage(new Page { Where = [.. wheres] }).Select(e => e.Name).ToArray();

    private static Where W(string field, WhereOperator op, string value, WhereLogic logic = WhereLogic.And) => new() { Field = field, Operator = op, Value = value, Logic = logic };

    [Fact]
    public void Each_operator_filters()
    {
        Assert.Equal(["beta", "gamma"], Names(W("Qty", WhereOperator.Equal, "2")));
        Assert.Equal(["alpha"], Names(W("Qty", WhereOperator.NotEqual, "2")));
        Assert.Equal(["beta", "gamma"], Names(W("Qty", WhereOperator.Greater, "1")));
        Assert.Equal(["alpha", "beta", "gamma"], Names(W("Qty", WhereOperator.GreaterEqual, "1")));
        Assert.Equal(["alpha"], Names(W("Qty", WhereOperator.Less, "2")));
        Assert.Equal(["alpha", "beta", "gamma"], Names(W("Qty", WhereOperator.LessEqual, "2")));
        Assert.Equal(["alpha"], Names(W("Name", WhereOperator.Contains, "l")));
        Assert.Equal(["gamma"], Names(W("Name", WhereOperator.StartsWith, "g")));
        Assert.Equal(["beta"], Names(W("Name", WhereOperator.EndsWith, "ta")));
        // In splits its value on commas and trims spaces, so " gamma" matches.
        Assert.Equal(["alpha", "gamma"], Names(W("Name", WhereOperator.In, "alpha, gamma")));
        Assert.Equal(["beta"], Names(W("Name", WhereOperator.NotIn, "alpha,gamma")));
        // Between takes two comma-separated bounds converted to the field's DateTime type, and
        // only beta's At falls between them.
        Assert.Equal(["beta"], Names(W("At", WhereOperator.Between, "2024-01-15,2024-02-15")));
    }

    [Fact]
    public void Edge_values_dotted_fields_and_logic()
    {
        // A list of blanks matches nothing under In, while an empty NotIn list excludes nothing.
        Assert.Empty(Names(W("Name", WhereOperator.In, " , ")));
        Assert.Equal(3, Names(W("Name", WhereOperator.NotIn, "")).Length);
        // Between with one bound throws ArgumentException, and Contains on an int field is not
        // supported.
        Assert.Throws<ArgumentException>(() => Names(W("Qty", WhereOperator.Between, "1")));
        Assert.Throws<NotSupportedException>(() => Names(W("Qty", WhereOperator.Contains, "1")));
        Assert.Equal(["alpha", "gamma"], Names(W("Parent.Name", WhereOperator.Equal, "p1")));
        Assert.Equal(["gamma"], Names(W("Parent.Name", WhereOperator.Equal, "p1"), W("Qty", WhereOperator.Equal, "2")));
        // Or joins with the preceding condition, giving p1 rows or Qty 2 rows, which is all three.
        Assert.Equal(["alpha", "beta", "gamma"], Names(W("Parent.Name", WhereOperator.Equal, "p1"), W("Qty", WhereOperator.Equal, "2", WhereLogic.Or)));
    }

    [Fact]
    public void Multi_field_order_and_MapPageList()
    {
        // Qty descending ties beta and gamma, and Name ascending then orders them.
        var page = new Page { Order = [new Order { Field = "Qty", Sequence = OrderSequence.DESC }, new Order { Field = "Name", Sequence = OrderSequence.ASC }] };
        Assert.Equal(["beta", "gamma", "alpha"], Rows.AsQueryable().GetPage(page).Select(e => e.Name));

        // Page 1 with size 2 keeps TotalCount 3 and gives PageCount 2, that is 3 rows over 2 per
        // page rounded up.
        var mapped = Rows.AsQueryable().ToPage(1, 2).MapPageList<PagerView, PagerRow>();
        Assert.Equal((3, 2, 2), (mapped.TotalCount, mapped.PageSize, mapped.PageCount));
        Assert.Equal(["alpha", "beta"], mapped.Data.Select(e => e.Name));
    }

    [Fact]
    public void SqlHelper_builds_conditions_orders_and_wrappers()
    {
        // Builds one condition on field t.f and checks the values it appends to the parameter
        // list.
        string Sql(WhereOperator op, string value, params object[] values)
        {
            var parameters = new List<object>();
            var sql = SqlHelper.ParseWhereOperator(W("t.f", op, value), parameters);
            Assert.Equal(values, parameters);
            return sql;
        }
        Assert.Equal("t.f = {0}", Sql(WhereOperator.Equal, "1", "1"));
        Assert.Equal("t.f != {0}", Sql(WhereOperator.NotEqual, "1", "1"));
        Assert.Equal("t.f > {0}", Sql(WhereOperator.Greater, "1", "1"));
        Assert.Equal("t.f >= {0}", Sql(WhereOperator.GreaterEqual, "1", "1"));
        Assert.Equal("t.f < {0}", Sql(WhereOperator.Less, "1", "1"));
        Assert.Equal("t.f <= {0}", Sql(WhereOperator.LessEqual, "1", "1"));
        // The value goes only into the parameter, with LIKE wildcards added around it, so the
        // quote in "o'k" does not enter the SQL text.
        Assert.Equal("t.f LIKE {0}", Sql(WhereOperator.Contains, "o'k", "%o'k%"));
        Assert.Equal("t.f LIKE {0}", Sql(WhereOperator.StartsWith, "a", "a%"));
        Assert.Equal("t.f LIKE {0}", Sql(WhereOperator.EndsWith, "a", "%a"));
        // Each list item gets its own placeholder, and numbering continues the shared parameter
        // list, as the {0} and {1} in the combined query below show.
        Assert.Equal("t.f IN ({0}, {1})", Sql(WhereOperator.In, "1, 2", "1", "2"));
        // An empty In list becomes the always-false 1=0 and an empty NotIn list the always-true
        // 1=1, with no parameters added.
        Assert.Equal("1=0", Sql(WhereOperator.In, ""));
        Assert.Equal("t.f NOT IN ({0})", Sql(WhereOperator.NotIn, "1", "1"));
        Assert.Equal("1=1", Sql(WhereOperator.NotIn, ","));
        Assert.Equal("t.f BETWEEN {0} AND {1}", Sql(WhereOperator.Between, "1,2", "1", "2"));
        Assert.Throws<ArgumentException>(() => Sql(WhereOperator.Between, "1"));
        // A field name containing a space is rejected in both conditions and orders, while quoted
        // or bracketed identifiers are accepted.
        Assert.Throws<ArgumentException>(() => SqlHelper.ParseWhereOperator(W("f f", WhereOperator.Contains, "a"), []));
        Assert.Throws<ArgumentException>(() => SqlHelper.ParserOrder(new Order { Field = "f f" }));

        // Conditions wrap the query as a subquery aliased t; with no conditions the query comes
        // back unchanged.
        Assert.Equal("SELECT * FROM (q) AS t WHERE a = {0} OR \"B\" > {1}", SqlHelper.ParserWheres("q", [W("a", WhereOperator.Equal, "1"), W("\"B\"", WhereOperator.Greater, "2", WhereLogic.Or)], []));
        Assert.Equal("q", SqlHelper.ParserWheres("q", [], []));
        // An Order without a Sequence defaults to ASC.
        Assert.Equal("SELECT * FROM (q) AS t ORDER BY a ASC,[b] DESC", SqlHelper.ParserOrders("q", [new Order { Field = "a" }, new Order { Field = "[b]", Sequence = OrderSequence.DESC }]));
    }
}
