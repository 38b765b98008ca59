using System;
using System.Data;
using System.Data.Common;
using Devart.Data.Synchronization;

namespace Devart.Data.Oracle.Synchronization
{
  /// <summary>
  /// Provides the methods and properties a Microsoft Synchronization Services client application uses to synchronize Oracle databases.
  /// </summary>
  public class OracleSyncProvider : DbSyncProviderBase
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="OracleSyncProvider"/> class.
    /// </summary>
    public OracleSyncProvider()
      : base(null, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="OracleSyncProvider"/> class.
    /// </summary>
    /// <param name="scopeName">The name of the scope for which a SyncProvider class is initialized.</param>
    /// <param name="connection">The connection to Oracle underliyng database.</param>
    public OracleSyncProvider(string scopeName, OracleConnection connection)
      : base(scopeName, connection, string.Empty, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="OracleSyncProvider"/> class.
    /// </summary>
    /// <param name="scopeName">The name of the scope for which a SyncProvider class is initialized.</param>
    /// <param name="connection">The connection to Oracle underliyng database.</param>
    /// <param name="objectPrefix">The prefix for the tracking table. </param>
    public OracleSyncProvider(string scopeName, OracleConnection connection, string objectPrefix)
      : base(scopeName, connection, objectPrefix, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="OracleSyncProvider"/> class.
    /// </summary>
    /// <param name="scopeName">The name of the scope for which a SyncProvider class is initialized.</param>
    /// <param name="connection">The connection to Oracle underliyng database.</param>
    /// <param name="objectPrefix">The prefix for the tracking table. </param>
    /// <param name="objectSchema">The default schema for the stored objects.</param>
    public OracleSyncProvider(string scopeName, OracleConnection connection, string objectPrefix, string objectSchema)
      : base(scopeName, connection, objectPrefix, objectSchema)
    {
    }

    /// <summary>
    /// Every provider wraps its connection in the Oracle SyncConnection for SQL generation and
    /// object naming.
    /// </summary>
    internal override SyncConnection CreateSyncConnection(DbConnection connection)
    {
      return new OracleSyncConnection(connection);
    }

    protected override void Initialize()
    {
      // The forgotten-knowledge column name is set after the base initialization so that it
      // replaces the default value.
      base.Initialize();

      ScopeForgottenKnowledgeColName = "tombstone_cleanup_knowledge";
    }

    protected override IDbCommand CreateSelectScopeInfoCommand()
    {
      // The column name and the scope table name are put into the SELECT text; only the scope name
      // is bound, as sync_scope_name.
      var command = new OracleCommand()
      {
        Connection = (OracleConnection)Connection,
        CommandText = string.Format(SelectScopeInfo, ScopeForgottenKnowledgeColName, syncConnection.GetFullName(SyncObjectType.ScopeInfoTable))
      };
      command.Parameters.Add(new OracleParameter("sync_scope_name", OracleDbType.VarChar));
      return command;
    }

    protected override IDbTransaction CreateApplicationTransaction()
    {
      // Serializable isolation keeps the rows the sync reads and writes consistent for the whole
      // session, at the cost of possible serialization errors when other sessions change the same
      // rows.
      return (OracleTransaction)Connection.BeginTransaction(IsolationLevel.Serializable);
    }

    protected override IDbTransaction CreateEnumerationTransaction()
    {
      // Enumeration uses Serializable too, so a change batch is read from one consistent snapshot.
      return (OracleTransaction)Connection.BeginTransaction(IsolationLevel.Serializable);
    }
  }
}
