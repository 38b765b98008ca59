using System.Data.Common;
using Microsoft.Synchronization.Data;
using Devart.Data.Synchronization;

namespace Devart.Data.Oracle.Synchronization
{
  /// <summary>
  /// Enables applications to generate table-based scopes and create tracking tables in an Oracle database.
  /// </summary>
  public class OracleSyncScopeProvisioning : SyncScopeProvisioning
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="OracleSyncScopeProvisioning"/> class.
    /// </summary>
    /// <param name="connection">The connection to Oracle underliyng database.</param>
    public OracleSyncScopeProvisioning(OracleConnection connection)
      : this(connection, null, SyncScopeProvisioningType.Default)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="OracleSyncScopeProvisioning"/> class.
    /// </summary>
    /// <param name="connection">The connection to Oracle underliyng database.</param>
    /// <param name="scopeDescription">The metadata that specifies the details of the columns that make up the scope.</param>
    public OracleSyncScopeProvisioning(OracleConnection connection, DbSyncScopeDescription scopeDescription)
      : this(connection, scopeDescription, SyncScopeProvisioningType.Default)
    {
    }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="OracleSyncScopeProvisioning"/> class.
    /// </summary>
    /// <param name="connection">The connection to Oracle underliyng database.</param>
    /// <param name="provisioningType">The flags that modify the behavior of the provisioning process.</param>
    public OracleSyncScopeProvisioning(OracleConnection connection, SyncScopeProvisioningType provisioningType)
      : this(connection, null, provisioningType)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="OracleSyncScopeProvisioning"/> class.
    /// </summary>
    /// <param name="connection">The connection to Oracle underliyng database.</param>
    /// <param name="scopeDescription">The metadata that specifies the details of the columns that make up the scope.</param>
    /// <param name="provisioningType">The flags that modify the behavior of the provisioning process.</param>
    public OracleSyncScopeProvisioning(OracleConnection connection, DbSyncScopeDescription scopeDescription, SyncScopeProvisioningType provisioningType)
      : base(connection, scopeDescription, provisioningType)
    {
    }

    /// <summary>
    /// Scope provisioning wraps the raw connection so that all object creation uses the Oracle SQL
    /// templates.
    /// </summary>
    internal override SyncConnection CreateSyncConnection(DbConnection connection)
    {
      return new OracleSyncConnection(connection);
    }

    protected override SyncTableProvisioning CreateTableProvisioning(DbConnection connection, DbSyncTableDescription tableDescription)
    {
      // The scope's own sync connection is passed, not the raw connection argument, so table
      // provisioning shares its state and connection handling.
      return new OracleSyncTableProvisioning(syncConnection, tableDescription);
    }
  }
}
