namespace Devart.Common.Web
{
  /// <summary>
  /// Specifies how a DbSqlDataSource pages, sorts and counts query data on the database server.
  /// </summary>
  public enum DataPagingMode
  {
    /// <summary>
    /// The data source does not page on the server.
    /// </summary>
    Disabled,
    /// <summary>
    /// The select is sorted and paged on the server, and a count query gives the total row count.
    /// </summary>
    Auto
  }
}
