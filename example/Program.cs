// Reads the People table through SqlDbDataSource with server-side sorting and the total row count.
// Usage: mono Example.exe <connection string> <sort expression>
using System;
using System.Data;
using Devart.Data.SqlServer.Web;

namespace Example
{
  public static class Program
  {
    public static void Main(string[] args)
    {
      SqlDbDataSource source = new SqlDbDataSource(args[0], "select Id, Name from People");
      source.DataPagingMode = Devart.Common.Web.DataPagingMode.Auto;
      System.Web.UI.DataSourceSelectArguments arguments = new System.Web.UI.DataSourceSelectArguments(args[1]);
      arguments.RetrieveTotalRowCount = true;
      foreach (DataRowView row in source.Select(arguments))
        Console.WriteLine(row["Id"] + "  " + row["Name"]);
      Console.WriteLine("Total: " + arguments.TotalRowCount);
    }
  }
}
