using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Devart.Data.SqlServer
{
  /// <summary>
  /// A SELECT statement split into its text and its own top-level ORDER BY items.
  /// </summary>
  public class SqlSelectStatement
  {
    private readonly string text;
    private readonly OrderByItems orderBy = new OrderByItems();

    private SqlSelectStatement(string text)
    {
      this.text = text;
    }

    /// <summary>
    /// Gets the items of the statement's ORDER BY clause.
    /// </summary>
    public OrderByItems OrderBy
    {
      get { return orderBy; }
    }

    /// <summary>
    /// Parses a SELECT statement. Its ORDER BY clause is the one outside parentheses and string literals;
    /// it runs to the end of the text, and its items are split at the commas outside them.
    /// </summary>
    public static SqlSelectStatement Parse(string text, ParserBehavior behavior)
    {
      // The text with everything inside parentheses and string literals blanked out.
      char[] topLevel = text.ToCharArray();
      int depth = 0;
      bool quoted = false;
      for (int i = 0; i < topLevel.Length; i++) {
        char c = topLevel[i];
        if (c == '\'')
          quoted = !quoted;
        else if (!quoted && c == '(')
          depth++;
        else if (!quoted && c == ')')
          depth--;
        else if (quoted || depth > 0)
          topLevel[i] = ' ';
      }

      Match clause = Regex.Match(new string(topLevel), @"\border\s+by\b", RegexOptions.IgnoreCase);
      if (!clause.Success)
        return new SqlSelectStatement(text);

      SqlSelectStatement result = new SqlSelectStatement(text.Substring(0, clause.Index).TrimEnd());
      int start = clause.Index + clause.Length;
      for (int i = start; i <= text.Length; i++)
        if (i == text.Length || topLevel[i] == ',') {
          result.orderBy.Add(text.Substring(start, i - start).Trim());
          start = i + 1;
        }
      return result;
    }

    /// <summary>
    /// Returns the statement with its current ORDER BY items, or without the clause when there are none.
    /// </summary>
    public override string ToString()
    {
      return orderBy.Count == 0 ? text : text + " ORDER BY " + string.Join(", ", orderBy);
    }

    /// <summary>
    /// The ORDER BY items of a SqlSelectStatement.
    /// </summary>
    public class OrderByItems : List<string>
    {
      /// <summary>
      /// Appends an item; descending adds DESC after the expression.
      /// </summary>
      public void Add(string expression, bool descending)
      {
        Add(descending ? expression + " DESC" : expression);
      }
    }
  }
}
