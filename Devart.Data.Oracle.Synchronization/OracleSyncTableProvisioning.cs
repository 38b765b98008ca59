using System.Data.Common;
using Microsoft.Synchronization.Data;
using Devart.Data.Synchronization;

namespace Devart.Data.Oracle.Synchronization
{
  /// <summary>
  /// Provisions a database to enable change tracking on tables in the specified scopes.
  /// </summary>
  public class OracleSyncTableProvisioning : SyncTableProvisioning
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="OracleSyncTableProvisioning"/> class.
    /// </summary>
    /// <param name="connection">The connection to Oracle underliyng database.</param>
    /// <param name="tableDescription">The metadata that specifies the details of the table columns.</param>
    public OracleSyncTableProvisioning(OracleConnection connection, DbSyncTableDescription tableDescription)
      : base(new OracleSyncConnection(connection), tableDescription)
    {
    }

    /// <summary>
    /// Internal constructor used by the scope provisioning, which passes an existing sync
    /// connection instead of wrapping a new one.
    /// </summary>
    internal OracleSyncTableProvisioning(SyncConnection connection, DbSyncTableDescription tableDescription)
      : base(connection, tableDescription)
    {
    }

    /// <summary>
    /// Applies the provisioning command to create the table change-tracking infrastructure in the database using a user-provided transaction. 
    /// </summary>
    /// <param name="transaction">The transaction object to use when applying the provisioning.</param>
    public void Apply(OracleTransaction transaction)
    {
      // This overload exists so callers can pass an OracleTransaction; all the work is done by the
      // base Apply.
      base.Apply(transaction);
    }
  }
}
