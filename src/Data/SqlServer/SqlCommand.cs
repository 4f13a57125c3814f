using System.Data;
using System.Data.Common;

namespace Devart.Data.SqlServer
{
  /// <summary>
  /// Represents a SQL statement to execute against SQL Server, run through System.Data.SqlClient.
  /// </summary>
  public class SqlCommand : DbCommand
  {
    private readonly System.Data.SqlClient.SqlCommand inner = new System.Data.SqlClient.SqlCommand();
    private SqlConnection connection;

    /// <summary>
    /// Initializes a new instance of the SqlCommand class.
    /// </summary>
    public SqlCommand()
    {
    }

    /// <summary>
    /// Initializes a new instance of the SqlCommand class with the text of the query and a connection.
    /// </summary>
    public SqlCommand(string commandText, SqlConnection connection)
    {
      CommandText = commandText;
      Connection = connection;
    }

    public override string CommandText
    {
      get { return inner.CommandText; }
      set { inner.CommandText = value; }
    }

    public override int CommandTimeout
    {
      get { return inner.CommandTimeout; }
      set { inner.CommandTimeout = value; }
    }

    public override CommandType CommandType
    {
      get { return inner.CommandType; }
      set { inner.CommandType = value; }
    }

    public override bool DesignTimeVisible
    {
      get { return inner.DesignTimeVisible; }
      set { inner.DesignTimeVisible = value; }
    }

    public override UpdateRowSource UpdatedRowSource
    {
      get { return inner.UpdatedRowSource; }
      set { inner.UpdatedRowSource = value; }
    }

    protected override DbConnection DbConnection
    {
      get { return connection; }
      set
      {
        connection = (SqlConnection)value;
        inner.Connection = connection == null ? null : connection.Inner;
      }
    }

    protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }

    protected override DbTransaction DbTransaction
    {
      get { return inner.Transaction; }
      set { inner.Transaction = (System.Data.SqlClient.SqlTransaction)value; }
    }

    public override void Cancel()
    {
      inner.Cancel();
    }

    public override void Prepare()
    {
      inner.Prepare();
    }

    protected override DbParameter CreateDbParameter()
    {
      return inner.CreateParameter();
    }

    public override int ExecuteNonQuery()
    {
      return inner.ExecuteNonQuery();
    }

    public override object ExecuteScalar()
    {
      return inner.ExecuteScalar();
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
      return inner.ExecuteReader(behavior);
    }

    /// <summary>
    /// Executes the command and returns a reader over the rows startRecord .. startRecord + maxRecords - 1
    /// of its result; a maxRecords of 0 returns every row from startRecord on.
    /// </summary>
    public DbDataReader ExecutePageReader(CommandBehavior behavior, int startRecord, int maxRecords)
    {
      DataTable table = new DataTable();
      using (DbDataReader reader = ExecuteDbDataReader(behavior))
        table.Load(reader);
      for (int i = table.Rows.Count - 1; i >= 0; i--)
        if (i < startRecord || (maxRecords > 0 && i >= startRecord + maxRecords))
          table.Rows.RemoveAt(i);
      return table.CreateDataReader();
    }
  }
}
