using System.Data.Common;
using Devart.Data.Synchronization;

namespace Devart.Data.Oracle.Synchronization 
{
  /// <summary>
  /// Deprovisions a database to remove triggers, stored procedures, tracking tables. 
  /// </summary>
  public class OracleSyncScopeDeprovisioning : SyncScopeDeprovisioning
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="OracleSyncScopeDeprovisioning"/> class.
    /// </summary>
    /// <param name="connection">The connection to Oracle underliyng database</param>
    public OracleSyncScopeDeprovisioning(OracleConnection connection)
      : base(connection)
    {
    }

    /// <summary>
    /// Each deprovisioning run wraps the raw connection so drop commands use Oracle syntax and
    /// ignore "does not exist" errors.
    /// </summary>
    internal override SyncConnection CreateSyncConnection(DbConnection connection)
    {
      return new OracleSyncConnection(connection);
    }

    protected override string[] GetAdapterProcedures(SyncProviderAdapterConfiguration adapterConfiguration)
    {
      // Procedures and functions are listed separately because Oracle drops them with different
      // statements (DROP PROCEDURE and DROP FUNCTION).
      return new string[]
      {
        adapterConfiguration.InsertProcName, 
        adapterConfiguration.UpdateProcName, 
        adapterConfiguration.DeleteProcName, 
        adapterConfiguration.InsertMetadataProcName, 
        adapterConfiguration.UpdateMetadataProcName, 
        adapterConfiguration.DeleteMetadataProcName
      };
    }

    protected override string[] GetAdapterFunctions(SyncProviderAdapterConfiguration adapterConfiguration)
    {
      // Select-changes and select-row are created as functions, so they must be dropped as
      // functions, not procedures.
      return new string[]
      {
        adapterConfiguration.SelectChangesProcName,
        adapterConfiguration.SelectRowProcName
      };
    }
  }
}
