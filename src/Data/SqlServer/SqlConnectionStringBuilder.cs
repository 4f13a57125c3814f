using System;

namespace Devart.Data.SqlServer
{
  /// <summary>
  /// Reads the keywords of a SQL Server connection string, among them Default Command Timeout.
  /// </summary>
  public class SqlConnectionStringBuilder : System.Data.Common.DbConnectionStringBuilder
  {
    internal const string DefaultCommandTimeoutKey = "Default Command Timeout";

    /// <summary>
    /// Initializes a new instance of the SqlConnectionStringBuilder class with the specified connection string.
    /// </summary>
    public SqlConnectionStringBuilder(string connectionString)
    {
      ConnectionString = connectionString;
    }

    /// <summary>
    /// Gets the timeout in seconds that new commands take; 30 when the string does not set it.
    /// </summary>
    public int DefaultCommandTimeout
    {
      get
      {
        object value;
        return TryGetValue(DefaultCommandTimeoutKey, out value) ? Convert.ToInt32(value) : 30;
      }
    }
  }
}
