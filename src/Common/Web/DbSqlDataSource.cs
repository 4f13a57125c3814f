using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.Common;

namespace Devart.Common.Web
{
/// <summary>
/// Provides a SqlDataSource with server-side paging support.
/// </summary>
  /// <preliminary/>
  public class DbSqlDataSource : System.Web.UI.WebControls.SqlDataSource
	{
    /// <summary>
    /// Initializes a new instance of the DbSqlDataSource class.
    /// </summary>
    public DbSqlDataSource() : base()
    {
      // Original values of updated or deleted rows are passed as parameters named like Original_Id
      // for a column Id.
      OldValuesParameterFormatString = "Original_{0}";
    }

    /// <summary>
    /// Initializes a new instance of the DbSqlDataSource class with the specified
    /// connection string and SelectCommand.
    /// </summary>
    /// <param name="connectionString">The database connection string</param>
    /// <param name="selectCommand">The SQL SELECT statement used to retrieve sample data from the database</param>
    public DbSqlDataSource(string connectionString, string selectCommand) : base(connectionString, selectCommand)
    {
      OldValuesParameterFormatString = "Original_{0}";
    }

    /// <summary>
    /// Initializes a new instance of the DbSqlDataSource class with the specified
    /// providerName, connection string and SelectCommand.
    /// </summary>
    /// <param name="providerName">The name of the data provider</param>
    /// <param name="connectionString">The database connection string</param>
    /// <param name="selectCommand">The SQL SELECT statement used to retrieve sample data from the database</param>
    public DbSqlDataSource(string providerName, string connectionString, string selectCommand) 
      : base(providerName, connectionString, selectCommand)
    {
      OldValuesParameterFormatString = "Original_{0}";
    }

    /// <summary>
    /// Gets or sets the type of paging support the data source should apply on query data.
    /// </summary>
    [Category("Data")]
    [Description("Determines how query data is paged on the database server.")]
    [Bindable(false)]
    [PersistenceMode(PersistenceMode.Attribute)]
    [DefaultValue(DataPagingMode.Disabled)]
    [Browsable(true)]
    public DataPagingMode DataPagingMode
    {
      // The paging mode lives on the default view, so reading or setting it creates that view when
      // it does not exist yet.
      get { return ((DbSqlDataSourceView)GetView("")).Paging; }
      set { ((DbSqlDataSourceView)GetView("")).Paging = value; }
    }

    /// <summary>
    /// Indicates whether provider-specific or common CLS-compliant values
    /// should be filled.
    /// </summary>
    [Category("Data")]
    [Description("Indicates whether provider-specific or common CLS-compliant values should be filled.")]
    [PersistenceMode(PersistenceMode.Attribute)]
    [DefaultValue(false)]
    [Browsable(true)]
    public bool ReturnProviderSpecificTypes
    {
      get { return returnProviderSpecificTypes; }
      set { returnProviderSpecificTypes = value; }
    }
    
    private bool returnProviderSpecificTypes;
	}

/// <summary>
/// Provides a SqlDataSourceView with server-side paging support.
/// </summary>
  /// <preliminary/>
  public class DbSqlDataSourceView : System.Web.UI.WebControls.SqlDataSourceView
  {
    /// <summary>
    /// Gets or sets the type of paging support the data source should apply on query data.
    /// </summary>
    public DataPagingMode Paging;

    /// <summary>
    /// Initializes a new instance of the DbSqlDataSourceView class.
    /// </summary>
    /// <param name="owner">The DbSqlDataSource object that constructs the view</param>
    /// <param name="name">The name of the view</param>
    /// <param name="context">The HttpContext instance to use for tracking and caching purposes</param>
    protected DbSqlDataSourceView(DbSqlDataSource owner, string name, System.Web.HttpContext context) : base(owner, name, context)
    {
    }

    /// <summary>
    /// Gets a Boolean value indicating whether the DbSqlDataSourceView object can return the total count of records.
    /// </summary>
    public override bool CanRetrieveTotalRowCount
    {
      // Any paging mode other than Disabled reports paging, sorting and total row count support,
      // whatever the base view would say.
      get { return Paging != DataPagingMode.Disabled || base.CanRetrieveTotalRowCount; }
    }

    /// <summary>
    /// Gets a Boolean value indicating whether the DbSqlDataSourceView object has paging enabled.
    /// </summary>
    public override bool CanPage
    {
      get { return Paging != DataPagingMode.Disabled || base.CanPage; }
    }

    /// <summary>
    /// Gets a Boolean value indicating whether the DbSqlDataSourceView object has sorting enabled.
    /// </summary>
    public override bool CanSort
    {
      get { return Paging != DataPagingMode.Disabled || base.CanSort; }
    }

    /// <summary>
    /// Executes a select query and returns the results as an ICollection object.
    /// </summary>
    /// <param name="arguments">A DataSourceSelectArguments object holding additional arguments for the query, 
    /// such as MaximumRows, StartRowIndex, or SortExpression.</param>
    /// <returns>An IEnumerable object containing the results of the select query.</returns>
    protected override System.Collections.IEnumerable ExecuteSelect(System.Web.UI.DataSourceSelectArguments arguments)
    {
      // The page is read first; only in Auto mode is the count query run afterwards, and its
      // result becomes TotalRowCount.
      System.Collections.IEnumerable result = base.ExecuteSelect(arguments);
      if (Paging == DataPagingMode.Auto)
        arguments.TotalRowCount = ExecuteRecordCount();
      return result;
    }

    /// <summary>
    /// Needs a count command set by SetRecordCountCommand before each call; the command is used
    /// once and then dropped, so a second call without a new one throws.
    /// </summary>
    private int ExecuteRecordCount()
    {
      if (recordCountCommand == null)
        throw new InvalidOperationException("Record count command was not prepared.");

      // A connection that was already open is left open; one that was closed is opened for the
      // count and closed again.
      bool close = recordCountCommand.Connection.State == ConnectionState.Closed;
      if (close)
        recordCountCommand.Connection.Open();
      try {
        using (IDataReader reader = recordCountCommand.ExecuteReader()) {
          if (reader.Read())
            return reader.GetInt32(0);
          else
            throw new InvalidOperationException("Record count command does not return a result set.");
        }
      } 
      finally {
        if (close)
          recordCountCommand.Connection.Close();
        // Cleared in the finally block, so a count that fails still requires a new command before
        // the next select.
        recordCountCommand = null;
      }
    }

    private DbCommand recordCountCommand;

    /// <summary>
    /// Sets the command to execute for record count in the DbSqlDataSourceView.
    /// </summary>
    protected void SetRecordCountCommand(DbCommand command)
    {
      recordCountCommand = command;
    }
  }
}
