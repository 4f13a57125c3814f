using System.Data.Common;

namespace Devart.Data.SqlServer
{
  /// <summary>
  /// Creates the connections, commands, parameters and data adapters of the SQL Server provider.
  /// </summary>
  public class SqlServerProviderFactory : DbProviderFactory
  {
    public override DbConnection CreateConnection()
    {
      return new SqlConnection();
    }

    public override DbCommand CreateCommand()
    {
      return new SqlCommand();
    }

    public override DbParameter CreateParameter()
    {
      return new System.Data.SqlClient.SqlParameter();
    }

    public override DbDataAdapter CreateDataAdapter()
    {
      return new DataAdapter();
    }

    /// <summary>
    /// Fills through the provider's own commands.
    /// </summary>
    private class DataAdapter : DbDataAdapter
    {
    }
  }
}
