using System.Data;
using System.Data.Common;

namespace Devart.Data.SqlServer
{
  /// <summary>
  /// Represents a connection to SQL Server, opened through System.Data.SqlClient.
  /// </summary>
  public class SqlConnection : DbConnection
  {
    private string connectionString = "";

    internal readonly System.Data.SqlClient.SqlConnection Inner = new System.Data.SqlClient.SqlConnection();

    /// <summary>
    /// Gets or sets the connection string as given; SqlClient gets it without Default Command Timeout,
    /// a keyword it does not know.
    /// </summary>
    public override string ConnectionString
    {
      get { return connectionString; }
      set
      {
        SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(value);
        csb.Remove(SqlConnectionStringBuilder.DefaultCommandTimeoutKey);
        Inner.ConnectionString = csb.ConnectionString;
        connectionString = value ?? "";
      }
    }

    public override string Database { get { return Inner.Database; } }

    public override string DataSource { get { return Inner.DataSource; } }

    public override string ServerVersion { get { return Inner.ServerVersion; } }

    public override ConnectionState State { get { return Inner.State; } }

    public override void ChangeDatabase(string databaseName)
    {
      Inner.ChangeDatabase(databaseName);
    }

    public override void Open()
    {
      Inner.Open();
    }

    public override void Close()
    {
      Inner.Close();
    }

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
      return Inner.BeginTransaction(isolationLevel);
    }

    protected override DbCommand CreateDbCommand()
    {
      return new SqlCommand(null, this);
    }
  }
}
