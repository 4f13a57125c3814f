/*
 * These tests check that SqlSelectStatement replaces only the top-level ORDER BY clause, leaving
 * any ORDER BY inside parentheses or string literals untouched, and adds the clause when the
 * statement has none.
 */
using Devart.Data.SqlServer;
using Xunit;

namespace Tests
{
  public class SqlSelectStatementTests
  {
    private static string Sort(string text, string sortExpression)
    {
      // Clearing the parsed items and adding one makes ToString produce the statement with only
      // the new sort.
      SqlSelectStatement query = SqlSelectStatement.Parse(text, ParserBehavior.All);
      query.OrderBy.Clear();
      query.OrderBy.Add(sortExpression, false);
      return query.ToString();
    }

    [Fact]
    public void SortReplacesOnlyTheTopLevelOrderBy()
    {
      // The double space still matches, and the comma inside substring is not a top-level split
      // point.
      Assert.Equal("select Id, Name from People ORDER BY Name DESC",
        Sort("select Id, Name from People order  by Id, substring(Name, 1, 2)", "Name DESC"));
      Assert.Equal("select * from (select top 2 Id from People order by Id) a where Name <> ') order by x' ORDER BY Id",
        Sort("select * from (select top 2 Id from People order by Id) a where Name <> ') order by x'", "Id"));
      Assert.Equal("select Id from People ORDER BY Id", Sort("select Id from People", "Id"));
      // With no ORDER BY, the text comes back unchanged.
      Assert.Equal("select Id from Orders", SqlSelectStatement.Parse("select Id from Orders", ParserBehavior.All).ToString());
    }
  }
}
