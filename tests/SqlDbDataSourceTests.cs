using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlTypes;
using System.Web.UI;
using System.Web.UI.WebControls;
using Devart.Common.Web;
using Devart.Data.SqlServer;
using Devart.Data.SqlServer.Web;
using SqlServerStandIn;
using Xunit;

namespace Tests
{
  /// <summary>
  /// Runs SqlDbDataSource as a page drives it, against a SQL Server stand-in of its own for each test.
  /// </summary>
  public class SqlDbDataSourceTests
  {
    /// <summary>
    /// The ids run Carol, Alice, Eve, so order by Id (Carol Alice Eve) differs from order by Name
    /// (Alice Carol Eve), which lets the tests tell which ordering was applied.
    /// </summary>
    private const string Seed = "create table People (Id int primary key, Name nvarchar(50));" +
      "insert into People (Id, Name) values (1, 'Carol'), (2, 'Alice'), (3, 'Eve');";

    private static string ConnectionString()
    {
      // Start(0) takes a free port and returns it, and the host,port pair goes into Data Source;
      // every call makes a new server with a new in-memory database.
      return "Data Source=127.0.0.1," + new Server(Seed).Start(0) + ";User ID=sa;Password=sa";
    }

    private static string Names(IEnumerable rows)
    {
      List<string> names = new List<string>();
      foreach (object row in rows)
        names.Add(DataBinder.Eval(row, "Name").ToString());
      // Readers returned in DataReader mode or by ExecutePageReader are disposed once read; with
      // CommandBehavior.CloseConnection this is what closes the connection.
      if (rows is IDisposable)
        ((IDisposable)rows).Dispose();
      return string.Join(" ", names);
    }

    [Fact]
    public void SelectReturnsTheRowsInDataSetAndDataReaderMode()
    {
      SqlDbDataSource source = new SqlDbDataSource(ConnectionString(), "select Id, Name from People order by Name");
      Assert.Equal("Alice Carol Eve", Names(source.Select(DataSourceSelectArguments.Empty)));
      source.DataSourceMode = SqlDataSourceMode.DataReader;
      Assert.Equal("Alice Carol Eve", Names(source.Select(DataSourceSelectArguments.Empty)));
    }

    [Fact]
    public void AutoModeSortsOnTheServerAndCountsTheRows()
    {
      SqlDbDataSource source = new SqlDbDataSource(ConnectionString(), "select Id, Name from People order by Name");
      source.DataPagingMode = DataPagingMode.Auto;
      DataSourceSelectArguments arguments = new DataSourceSelectArguments("Id");
      arguments.RetrieveTotalRowCount = true;
      // The sort expression Id replaces the query's own order by Name, giving Carol Alice Eve, and
      // the count query fills TotalRowCount with all 3 rows.
      Assert.Equal("Carol Alice Eve", Names(source.Select(arguments)));
      Assert.Equal(3, arguments.TotalRowCount);
      // Arguments without a sort expression leave the query's order by Name in effect.
      Assert.Equal("Alice Carol Eve", Names(source.Select(new DataSourceSelectArguments())));

      // The bad column only fails once the statement runs, so the error arrives as a SqlException
      // that carries the message from the database.
      Exception error = Assert.ThrowsAny<Exception>(() => source.Select(new DataSourceSelectArguments("Nope")));
      Assert.IsType<System.Data.SqlClient.SqlException>(error);
      Assert.Contains("no such column: Nope", error.Message);

      source.SelectCommandType = SqlDataSourceCommandType.StoredProcedure;
      // In Auto mode, a stored procedure command is expected to throw NotSupportedException rather
      // than run.
      Assert.Throws<NotSupportedException>(() => source.Select(new DataSourceSelectArguments()));
    }

    [Fact]
    public void PageReaderReadsOnlyTheWindow()
    {
      SqlConnection connection = new SqlConnection();
      connection.ConnectionString = ConnectionString();
      SqlCommand command = new SqlCommand("select Name from People order by Id", connection);
      connection.Open();
      // Ordered by Id, the rows are Carol (0), Alice (1), Eve (2): start 1 with max 1 gives Alice,
      // start 3 is past the end and gives no rows, and start 1 with max 0 gives every row from 1
      // on.
      Assert.Equal("Alice", Names(command.ExecutePageReader(CommandBehavior.Default, 1, 1)));
      Assert.Equal("", Names(command.ExecutePageReader(CommandBehavior.Default, 3, 2)));
      Assert.Equal("Alice Eve", Names(command.ExecutePageReader(CommandBehavior.CloseConnection, 1, 0)));
      // Disposing the reader in Names closes the connection, because the last call used
      // CommandBehavior.CloseConnection.
      Assert.Equal(ConnectionState.Closed, connection.State);
    }

    [Fact]
    public void InsertUpdateAndDeleteThroughTheView()
    {
      SqlDbDataSource source = new SqlDbDataSource(ConnectionString(), "select Id, Name from People order by Id");
      source.InsertCommand = "insert into People (Id, Name) values (@Id, @Name)";
      source.UpdateCommand = "update People set Name = @Name where Id = @Original_Id";
      source.DeleteCommand = "delete from People where Id = @Original_Id";
      DataSourceView view = ((IDataSource)source).GetView("");
      int affected = 0;
      // The callback adds up the affected rows of each operation; false tells the view that no
      // exception was handled there.
      DataSourceViewOperationCallback done = (rows, error) => { affected += rows; return false; };
      view.Insert(new OrderedDictionary { { "Id", 4 }, { "Name", "Dave" } }, done);
      // The key value Id is expected to reach the command as @Original_Id, while the new Name
      // binds to @Name.
      view.Update(new OrderedDictionary { { "Id", 1 } }, new OrderedDictionary { { "Name", "Carl" } }, null, done);
      view.Delete(new OrderedDictionary { { "Id", 2 } }, null, done);
      // Each of the three operations touches one row.
      Assert.Equal(3, affected);
      // After the changes, ordered by Id: 1 Carl, 3 Eve, 4 Dave.
      Assert.Equal("Carl Eve Dave", Names(source.Select(DataSourceSelectArguments.Empty)));
    }

    [Fact]
    public void DefaultCommandTimeoutComesFromTheConnectionString()
    {
      SqlDbDataSource source = new SqlDbDataSource(ConnectionString() + ";Default Command Timeout=7", "select Id, Name from People");
      int timeout = 0;
      // The Selecting handler sees the command before it runs, so it records the timeout that was
      // actually applied: 7 from the string rather than the default of 30.
      source.Selecting += (sender, e) => timeout = e.Command.CommandTimeout;
      Assert.Equal("Carol Alice Eve", Names(source.Select(DataSourceSelectArguments.Empty)));
      Assert.Equal(7, timeout);
    }

    [Fact]
    public void ReturnProviderSpecificTypesFillsSqlTypes()
    {
      SqlDbDataSource source = new SqlDbDataSource(ConnectionString(), "select Id, Name from People");
      source.ReturnProviderSpecificTypes = true;
      DataView rows = (DataView)source.Select(DataSourceSelectArguments.Empty);
      Assert.IsType<SqlInt32>(rows[0]["Id"]);
      Assert.IsType<SqlString>(rows[0]["Name"]);
      source.ReturnProviderSpecificTypes = false;
      rows = (DataView)source.Select(DataSourceSelectArguments.Empty);
      Assert.IsType<int>(rows[0]["Id"]);
      Assert.IsType<string>(rows[0]["Name"]);
    }

    [Fact]
    public void AutoModeCountsWithTheSelectParameters()
    {
      SqlDbDataSource source = new SqlDbDataSource(ConnectionString(), "select Id, Name from People where Name <> @Name");
      source.DataPagingMode = DataPagingMode.Auto;
      source.SelectParameters.Add("Name", "Eve");
      DataSourceSelectArguments arguments = new DataSourceSelectArguments();
      arguments.RetrieveTotalRowCount = true;
      // The parameter excludes Eve, and the total of 2 shows that the count query receives the
      // same parameter.
      Assert.Equal("Carol Alice", Names(source.Select(arguments)));
      Assert.Equal(2, arguments.TotalRowCount);

      // In DataReader mode a connection that is open when the count runs is left open, not opened again.
      source.DataSourceMode = SqlDataSourceMode.DataReader;
      source.Selecting += (sender, e) => e.Command.Connection.Open();
      Assert.Equal("Carol Alice", Names(source.Select(arguments = new DataSourceSelectArguments { RetrieveTotalRowCount = true })));
      Assert.Equal(2, arguments.TotalRowCount);
    }
  }
}
