/*
 * Binds the SQL Server provider to the paging data source, so that in Auto paging mode a select
 * reads only one page and also reports a total row count. The control hands out a factory whose
 * commands read a single page when one is pending, and a view that prepares that page before each
 * select. In OnSelecting the view stores the requested start row and row count on the owner,
 * registers a count query and rewrites the ORDER BY. The next PagingCommand executed then reads
 * just that page, and OnSelected clears the stored values so later commands run unpaged.
 */
using System;
using System.Data;
using Devart.Common;

namespace Devart.Data.SqlServer.Web
{
  [System.ComponentModel.Designer("Devart.Data.SqlServer.Design.SqlDbDataSourceDesigner, Devart.Data.SqlServer.Design, Version=5.1.10.0, Culture=neutral, PublicKeyToken=09af7300eec23701")]
  [System.ComponentModel.Description("Connect to SQL database")]
  [System.Drawing.ToolboxBitmap(typeof(SqlDbDataSource))]
  public class SqlDbDataSource : Devart.Common.Web.DbSqlDataSource
  {
    /// <summary>
    /// Defaults the provider name to the SQL Server provider, as does the two-argument constructor.
    /// </summary>
    public SqlDbDataSource() : base()
    {
      ProviderName = "Devart.Data.SqlServer";
    }

    public SqlDbDataSource(string connectionString, string selectCommand) : base(connectionString, selectCommand)
    {
      ProviderName = "Devart.Data.SqlServer";
    }

    /// <summary>
    /// Leaves ProviderName exactly as passed, unlike the other two constructors.
    /// </summary>
    public SqlDbDataSource(string providerName, string connectionString, string selectCommand) : 
      base(providerName, connectionString, selectCommand)
    {
    }
    
    /// <summary>
    /// The base control creates its commands and adapters through this factory, which is how the
    /// paging reaches the executed SQL.
    /// </summary>
    protected override System.Data.Common.DbProviderFactory GetDbProviderFactory()
    {
      return new PagingProviderFactory(this);
    }

    /// <summary>
    /// Redeclared so the design-time default matches the SQL Server provider name; reads and writes
    /// go straight to the base property.
    /// </summary>
    [System.ComponentModel.Browsable(true)]
    [System.ComponentModel.Bindable(false)]
    [System.ComponentModel.DefaultValue("Devart.Data.SqlServer")]
    [System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.Attribute)]
    [System.ComponentModel.Category("Data")]
    public override string ProviderName
    {
      get { return base.ProviderName; }
      set { base.ProviderName = value; }
    }

    [System.ComponentModel.DefaultValue("")]
    [System.ComponentModel.Editor("Devart.Data.SqlServer.Design.SqlDataSourceSqlCacheDependencyEditor, Devart.Data.SqlServer.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
    public override string SqlCacheDependency
    {
      get { return base.SqlCacheDependency; }
      set { base.SqlCacheDependency = value; }
    }

    /// <summary>
    /// The command and parameter properties below are hidden with new only to attach design-time
    /// editors; each one forwards to the base member.
    /// </summary>
    [System.ComponentModel.Editor("Devart.Common.Design.DbSqlDataSourceCommandTextEditor, Devart.Data.SqlServer.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
    [System.ComponentModel.DefaultValue("")]
    public new string SelectCommand
    {
      get { return base.SelectCommand; }
      set { base.SelectCommand = value; }
    }

    [System.ComponentModel.DefaultValue("")]
    [System.ComponentModel.Editor("Devart.Common.Design.DbSqlDataSourceCommandTextEditor, Devart.Data.SqlServer.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
    public new string UpdateCommand
    {
      get { return base.UpdateCommand; }
      set { base.UpdateCommand = value; }
    }

    [System.ComponentModel.DefaultValue("")]
    [System.ComponentModel.Editor("Devart.Common.Design.DbSqlDataSourceCommandTextEditor, Devart.Data.SqlServer.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
    public new string InsertCommand
    {
      get { return base.InsertCommand; }
      set { base.InsertCommand = value; }
    }

    [System.ComponentModel.Editor("Devart.Common.Design.DbSqlDataSourceCommandTextEditor, Devart.Data.SqlServer.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
    [System.ComponentModel.DefaultValue("")]
    public new string DeleteCommand
    {
      get { return base.DeleteCommand; }
      set { base.DeleteCommand = value; }
    }

    [System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
    [System.ComponentModel.Editor("Devart.Common.Design.DbSqlDataSourceCommandParametersEditor, Devart.Data.SqlServer.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
    [System.ComponentModel.MergableProperty(false)]
    public new System.Web.UI.WebControls.ParameterCollection SelectParameters
    {
      get { return base.SelectParameters; }
    }

    /// <summary>
    /// The designer serializer finds this method by name, so the parameters are persisted only when
    /// the collection is non-empty.
    /// </summary>
    private bool ShouldSerializeSelectParameters()
    {
      return SelectParameters.Count > 0;
    }

    [System.ComponentModel.MergableProperty(false)]
    [System.ComponentModel.Editor("Devart.Common.Design.DbSqlDataSourceCommandParametersEditor, Devart.Data.SqlServer.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
    [System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
    public new System.Web.UI.WebControls.ParameterCollection UpdateParameters
    {
      get { return base.UpdateParameters; }
    }

    private bool ShouldSerializeUpdateParameters()
    {
      return UpdateParameters.Count > 0;
    }

    [System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
    [System.ComponentModel.MergableProperty(false)]
    [System.ComponentModel.Editor("Devart.Common.Design.DbSqlDataSourceCommandParametersEditor, Devart.Data.SqlServer.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
    public new System.Web.UI.WebControls.ParameterCollection InsertParameters
    {
      get { return base.InsertParameters; }
    }

    private bool ShouldSerializeInsertParameters()
    {
      return InsertParameters.Count > 0;
    }

    [System.ComponentModel.MergableProperty(false)]
    [System.ComponentModel.Editor("Devart.Common.Design.DbSqlDataSourceCommandParametersEditor, Devart.Data.SqlServer.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
    [System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)]
    public new System.Web.UI.WebControls.ParameterCollection DeleteParameters
    {
      get { return base.DeleteParameters; }
    }

    private bool ShouldSerializeDeleteParameters()
    {
      return DeleteParameters.Count > 0;
    }

    [System.ComponentModel.DefaultValue("")]
    [System.ComponentModel.Editor("Devart.Common.Design.DbSqlDataSourceConnectionStringEditor, Devart.Data.SqlServer.Design", "System.Drawing.Design.UITypeEditor, System.Drawing")]
    public override string ConnectionString
    {
      get { return base.ConnectionString; }
      set { base.ConnectionString = value; }
    }

    private class PagingProviderFactory : Devart.Data.SqlServer.SqlServerProviderFactory
    {
      private readonly SqlDbDataSource owner;

      public PagingProviderFactory(SqlDbDataSource owner)
      {
        this.owner = owner;
      }

      /// <summary>
      /// The timeout is read from the owner's current connection string on each call, so changing
      /// that string affects only commands created afterwards.
      /// </summary>
      public override System.Data.Common.DbCommand CreateCommand()
      {
        SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder(owner.ConnectionString);
        PagingCommand result = new PagingCommand(owner);
        result.CommandTimeout = csb.DefaultCommandTimeout;
        return result;
      }

      public override System.Data.Common.DbDataAdapter CreateDataAdapter()
      {
        // Copies the owner's ReturnProviderSpecificTypes setting, so data filled through this
        // adapter follows the control's setting.
        System.Data.Common.DbDataAdapter result = base.CreateDataAdapter();
        result.ReturnProviderSpecificTypes = owner.ReturnProviderSpecificTypes;
        return result;
      }
    }

    private class PagingCommand : Devart.Data.SqlServer.SqlCommand
    {
      private readonly SqlDbDataSource owner;
      /// <summary>
      /// Set while a read is in progress, so a nested call back into ExecuteDbDataReader goes
      /// straight to the base reader instead of paging a second time.
      /// </summary>
      private bool ExecutingView;

      public PagingCommand(SqlDbDataSource owner)
      {
        this.owner = owner;
      }

      protected override System.Data.Common.DbDataReader ExecuteDbDataReader(System.Data.CommandBehavior behavior)
      {
        if (ExecutingView)
          return base.ExecuteDbDataReader(behavior);

        ExecutingView = true;
        try {
          // For example, a StartRowIndex of 20 and a MaximumRows of 10 stored by the view give
          // ExecutePageReader(behavior, 20, 10); -1 means no page is pending, so the full result
          // is read.
          if (owner.recordIndex != -1)
            return ExecutePageReader(behavior, owner.recordIndex, owner.maximumRows);
          else
            return ExecuteReader(behavior);
        }
        finally {
          // Cleared in finally so that a failed read does not leave the command permanently
          // bypassing the paging branch.
          ExecutingView = false;
        }
      }
    }

    /// <summary>
    /// -1 marks that no page is pending; the view sets both fields before a select and resets both
    /// after it.
    /// </summary>
    private int recordIndex = -1;
    private int maximumRows = -1;

    /// <summary>
    /// DataPagingMode on the base control casts the result of GetView to DbSqlDataSourceView, so
    /// every view must come from here.
    /// </summary>
    protected override System.Web.UI.WebControls.SqlDataSourceView CreateDataSourceView(string viewName)
    {
      return new PagingDataSourceView(this, viewName, Context);
    }

    private class PagingDataSourceView : Devart.Common.Web.DbSqlDataSourceView
    {
      private readonly SqlDbDataSource owner;

      public PagingDataSourceView(SqlDbDataSource owner, string name, System.Web.HttpContext context) :
        base(owner, name, context)
      {
        this.owner = owner;
      }

      protected override void OnSelecting(System.Web.UI.WebControls.SqlDataSourceSelectingEventArgs e)
      {
        if (Paging == Devart.Common.Web.DataPagingMode.Auto) {
          // Auto mode accepts only text commands, because the text is wrapped in a subquery and
          // parsed below.
          if (SelectCommandType != System.Web.UI.WebControls.SqlDataSourceCommandType.Text)
            throw new NotSupportedException("Automatic server-side paging and sorting supported only for SqlDataSourceCommandType.Text.");

          owner.recordIndex = e.Arguments.StartRowIndex;
          owner.maximumRows = e.Arguments.MaximumRows;
          // For example, 'select * from T where x = @p' becomes 'select count(*) from (select *
          // from T where x = @p) a', with the alias naming the derived table; the parameters are
          // cloned so the count runs with the same values on the same connection.
          SqlCommand countCommand = new SqlCommand("select count(*) from (" + e.Command.CommandText + ") a", 
            (SqlConnection)e.Command.Connection);
          foreach (ICloneable parameter in e.Command.Parameters)
            countCommand.Parameters.Add(parameter.Clone());
          // After the page has been read, the base view's ExecuteSelect runs this count in Auto
          // mode and then discards the command.
          SetRecordCountCommand(countCommand);
          SqlSelectStatement query = SqlSelectStatement.Parse(e.Command.CommandText, ParserBehavior.All);
          // A non-empty sort expression replaces any existing ORDER BY; otherwise the parsed query
          // keeps its own ordering.
          if (!string.IsNullOrEmpty(e.Arguments.SortExpression)) {
            query.OrderBy.Clear();
            query.OrderBy.Add(e.Arguments.SortExpression, false);
          }
          // The command text is replaced with the regenerated statement even when no sort
          // expression was applied.
          e.Command.CommandText = query.ToString();
        }

        base.OnSelecting(e);
      }

      protected override void OnSelected(System.Web.UI.WebControls.SqlDataSourceStatusEventArgs e)
      {
        // Reset before the base event is raised, so commands run afterwards, such as updates or
        // the count query, are not paged.
        owner.recordIndex = owner.maximumRows = -1;
        base.OnSelected(e);
      }

      protected override string ParameterPrefix
      {
        // The base view uses this prefix when it names the command parameters it builds.
        get { return "@"; }
      }
    }
  }
}
