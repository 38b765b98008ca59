// Stand-in of the Oracle client library: the data adapter and command builder, on ADO.NET's own
// DbDataAdapter and DbCommandBuilder.
using System;
using System.Data;
using System.Data.Common;

namespace Devart.Data.Oracle
{
  public class OracleDataAdapter : DbDataAdapter
  {
    internal event EventHandler<RowUpdatingEventArgs> RowUpdating;

    protected override void OnRowUpdating(RowUpdatingEventArgs value)
    {
      if (RowUpdating != null)
        RowUpdating(this, value);
    }
  }

  /// <summary>Builds the adapter's INSERT, UPDATE and DELETE from its SELECT, with :pN parameters.</summary>
  public class OracleCommandBuilder : DbCommandBuilder
  {
    public OracleCommandBuilder()
    {
      QuotePrefix = "\"";
      QuoteSuffix = "\"";
    }

    public new OracleDataAdapter DataAdapter
    {
      get { return (OracleDataAdapter)base.DataAdapter; }
      set { base.DataAdapter = value; }
    }

    /// <summary>The columns that UPDATE sets, as the designer code gives them; empty for all.</summary>
    public string UpdatingFields { get; set; }

    /// <summary>Fills the command's parameters from the declaration of its procedure or function.</summary>
    public static void DeriveParameters(OracleCommand command)
    {
      command.Connection.CheckOpen();
      command.Connection.Server.DeriveParameters(command);
    }

    protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause)
    {
    }

    protected override string GetParameterName(int parameterOrdinal)
    {
      return "p" + parameterOrdinal;
    }

    protected override string GetParameterName(string parameterName)
    {
      return parameterName;
    }

    protected override string GetParameterPlaceholder(int parameterOrdinal)
    {
      return ":p" + parameterOrdinal;
    }

    protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
    {
      if (adapter == base.DataAdapter)
        ((OracleDataAdapter)adapter).RowUpdating -= OnRowUpdating;
      else
        ((OracleDataAdapter)adapter).RowUpdating += OnRowUpdating;
    }

    void OnRowUpdating(object sender, RowUpdatingEventArgs e)
    {
      RowUpdatingHandler(e);
    }
  }
}
