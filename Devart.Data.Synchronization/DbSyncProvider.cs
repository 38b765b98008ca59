using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;
using System.Linq;

namespace Devart.Data.Synchronization
{
    /// <summary>
    /// Serves as a base class that provides functions for adapter-based synchronization providers. 
    /// </summary>
    /// <remarks>
    /// The DbSyncProvider class inherits from the <see cref="P:Microsoft.Synchronization.KnowledgeSyncProvider">KnowledgeSyncProvider</see> and adds the following concepts:
    /// 
    /// -Adapter based synchronization. A collection of <see cref="P:Microsoft.Synchronization.Data.DbSyncProvider.SyncAdapters">synchronization adapters</see> are included that can enumerate changes for the tables being synchronized and apply these changes. Calls to the provider's <see cref="M:Microsoft.Synchronization.KnowledgeSyncProvider.GetChangeBatch(System.Int32,Microsoft.Synchronization.ChangeBatch@,Microsoft.Synchronization.DataSet@)">GetChangeBatch</see>  and <see cref="M:Microsoft.Synchronization.KnowledgeSyncProvider.ProcessChangeBatch(Microsoft.Synchronization.ConflictResolutionPolicy,Microsoft.Synchronization.ChangeBatch,Microsoft.Synchronization.DataSet,Microsoft.Synchronization.ChangeDataRetriever)">ProcessChangeBatch</see> methods are dispatched appropriately to these adapters, depending on the tables involved in the current synchronization job.
    /// 
    /// -Tracking Scheme. A central <see cref="P:Microsoft.Synchronization.Data.DbSyncProvider.ScopeInfoTableName">ScopeInfo</see> table is used to record synchronization metadata upon the completion of each synchronization job. This table's data is used to determine the scope for future synchronization jobs.
    /// 
    /// -Configuration and Mapping. <see cref="SyncProviderScopeConfiguration">SyncProviderScopeConfiguration</see> objects define the definitions of tables and mappings to stored procedures. The DbSyncProvider class has special methods that provide for serialization of scope configurations into an XML document. <see cref="SyncProviderScopeParameters">SyncProviderScopeParameters</see> objects define the values to use when passing filter parameters.
    /// </remarks>
    [SuppressMessage("Microsoft.Usage", "CA2214")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    public abstract class DbSyncProviderBase : DbSyncProvider
    {
        internal SyncConnection syncConnection;

        /// <summary>
        /// Passes a null scope name and a null connection; both can be assigned later through
        /// ScopeName and Connection.
        /// </summary>
        public DbSyncProviderBase()
            : this(null, null)
        { }

        public DbSyncProviderBase(string scopeName, DbConnection connection)
            : this(scopeName, connection, string.Empty, null)
        { }

        public DbSyncProviderBase(string scopeName, DbConnection connection, string objectPrefix)
            : this(scopeName, connection, objectPrefix, null)
        { }

        public DbSyncProviderBase(string scopeName, DbConnection connection, string objectPrefix, string objectSchema)
        {
            // syncConnection must exist before Connection is assigned, because the Connection
            // setter writes into syncConnection. Reversing the two lines would dereference a null
            // field.
            syncConnection = CreateSyncConnection(connection);

            Connection = connection;
            syncConnection.DefaultObjectPrefix = objectPrefix;
            syncConnection.DefaultSchema = objectSchema;
            syncConnection.CommandTimeout = 30;
            ScopeName = scopeName;
            // Initialize is virtual and is called from the constructor. An override therefore runs
            // before the derived class's constructor body and cannot rely on fields that body
            // sets.
            Initialize();
        }

        public override IDbConnection Connection
        {
            set
            {
                base.Connection = value;
                // Only DbConnection instances are accepted. Any other IDbConnection throws
                // InvalidCastException here, after base.Connection has already been set.
                syncConnection.DbConnection = (DbConnection)value;
            }
        }

        /// <summary>
        /// Gets or sets a prefix to use for synchronization adapter artifacts.
        /// </summary>
        /// <value>A prefix for synchronization artifacts.</value>
        /// <remarks>This prefix will be added to the database object name. You can add override the prefix. If null or empty value is set, then the default value will be restored.</remarks>
        public string ObjectPrefix
        {
            get { return syncConnection.DefaultObjectPrefix; }
            set { syncConnection.DefaultObjectPrefix = value; }
        }

        /// <summary>
        /// Gets or sets the default schema name to use for the synchronization objects.
        /// </summary>
        /// <value>The default schema.</value>
        public string ObjectSchema
        {
            get { return syncConnection.DefaultSchema; }
            set { syncConnection.DefaultSchema = value; }
        }

        protected virtual void Initialize()
        {
            // The same column name appears literally in SelectScopeInfo, so the two must change
            // together.
            ScopeCleanupTimestampColName = "scope_timestamp";
        }

        protected string SelectScopeInfo
        {
            // {0} is filled with ScopeForgottenKnowledgeColName and {1} with the full scope info
            // table name. With the default prefix the condition reads "WHERE scope_name =
            // :sync_scope_name".
            get { return @"SELECT scope_id,scope_local_id, scope_sync_knowledge, {0}, scope_timestamp, scope_config_id,  scope_restore_count FROM {1} WHERE scope_name = " + ParameterPrefix + "sync_scope_name"; }
        }

        protected virtual string ParameterPrefix
        {
            // Override for databases that mark parameters differently; the prefix is concatenated
            // into the SelectScopeInfo text.
            get { return ":"; }
        }

        public override void BeginSession(SyncProviderPosition position, SyncSessionContext syncSessionContext)
        {
            base.BeginSession(position, syncSessionContext);
            // Runs after the base session starts. Each session re-reads the stored scope
            // configuration, so changes to it take effect at the next session.
            Configurate();
        }

        /// <summary>
        /// Called from the constructor before any derived constructor body runs, so an override
        /// cannot depend on derived state.
        /// </summary>
        internal virtual SyncConnection CreateSyncConnection(DbConnection connection)
        {
            return new SyncConnection(connection);
        }

        /// <summary>
        /// Prepares the Sync Framework adapters used during a synchronization session.
        /// </summary>
        protected virtual void Configurate()
        {
            SyncProviderScopeConfiguration configuration = syncConnection.ReadScopeConfiguration(ScopeName);

            // Clearing first keeps a second BeginSession on the same provider from duplicating
            // every adapter.
            SyncAdapters.Clear();
            foreach (SyncProviderAdapterConfiguration adapterConfiguration in configuration.AdapterConfigurations)
            {
                DbSyncAdapter adapter = ConfigurateAdapter(adapterConfiguration);
                SyncAdapters.Add(adapter);
            }

            // The scope commands are rebuilt every session against the current Connection and the
            // scope info table names.
            SelectScopeInfoCommand = CreateSelectScopeInfoCommand();
            UpdateScopeInfoCommand = CreateUpdateScopeInfoCommand();
            SelectNewTimestampCommand = CreateSelectNewTimestampCommand();
        }

        protected virtual DbSyncAdapter ConfigurateAdapter(SyncProviderAdapterConfiguration configuration)
        {
            // TableName is the local base table, and RemoteTableName carries the global name that
            // identifies the table across peers.
            var adapter = new DbSyncAdapter {TableName = configuration.TableName, RemoteTableName = configuration.GlobalTableName};

            // SyncAdapter row identifiers are non-updatable primary key columns
            foreach (var column in configuration.Columns.Where(c => c.IsPrimaryKey))
                adapter.RowIdColumns.Add(column.UnquotedName);

            adapter.SelectIncrementalChangesCommand = syncConnection.CreateDbCommandForStoredProcedure(configuration.SelectChangesProcName);
            adapter.SelectRowCommand = syncConnection.CreateDbCommandForStoredProcedure(configuration.SelectRowProcName);
            adapter.InsertCommand = syncConnection.CreateDbCommandForStoredProcedure(configuration.InsertProcName);
            adapter.UpdateCommand = syncConnection.CreateDbCommandForStoredProcedure(configuration.UpdateProcName);
            adapter.DeleteCommand = syncConnection.CreateDbCommandForStoredProcedure(configuration.DeleteProcName);

            adapter.InsertMetadataCommand = syncConnection.CreateDbCommandForStoredProcedure(configuration.InsertMetadataProcName);
            adapter.UpdateMetadataCommand = syncConnection.CreateDbCommandForStoredProcedure(configuration.UpdateMetadataProcName);
            adapter.DeleteMetadataCommand = syncConnection.CreateDbCommandForStoredProcedure(configuration.DeleteMetadataProcName);

            adapter.SelectMetadataForCleanupCommand = syncConnection.DbConnection.CreateCommand();
            // The cast assumes the command built for the select-changes procedure is a DbCommand.
            var selectChangesCommand = (DbCommand)adapter.SelectIncrementalChangesCommand;
            // Filter values are set on the select-changes command only, once per session while the
            // adapter is built; the other adapter commands keep their own values.
            foreach (SyncProviderFilterParameter parameter in configuration.FilterParameters)
            {
                var targetParameter = selectChangesCommand.Parameters[parameter.ParameterName];
                if (targetParameter != null)
                    targetParameter.Value = parameter.Value;
            }

            return adapter;
        }

        protected virtual IDbCommand CreateSelectScopeInfoCommand()
        {
            var selectScopeInfoCommand = (DbCommand)Connection.CreateCommand();
            selectScopeInfoCommand.CommandText = string.Format(SelectScopeInfo,
                                                               ScopeForgottenKnowledgeColName,
                                                               syncConnection.GetFullName(SyncObjectType.ScopeInfoTable));

            // Only name and type are set here; no value is assigned to the scope name parameter in
            // this method.
            DbParameter syncScopeName = selectScopeInfoCommand.CreateParameter();
            syncScopeName.ParameterName = "sync_scope_name";
            syncScopeName.DbType = DbType.String;
            selectScopeInfoCommand.Parameters.Add(syncScopeName);

            return selectScopeInfoCommand;
        }

        protected virtual IDbCommand CreateUpdateScopeInfoCommand()
        {
            // Scope-wide procedures are named through syncConnection.GetFullName rather than
            // through any adapter configuration.
            return syncConnection.CreateDbCommandForStoredProcedure(syncConnection.GetFullName(SyncObjectType.UpdateScopeInfoProcedure));
        }

        protected virtual IDbCommand CreateSelectNewTimestampCommand()
        {
            return syncConnection.CreateDbCommandForStoredProcedure(syncConnection.GetFullName(SyncObjectType.GetNewTimestampProcedure));
        }
    }

    /// <summary>
    /// Two column descriptions are equal when their unquoted names match case-sensitively, so the
    /// same column written with and without quotes counts once.
    /// </summary>
    internal class TrackingTableColumnComparer : IEqualityComparer<DbSyncColumnDescription>
    {
        #region IEqualityComparer<DbSyncColumnDescription> Members

        public bool Equals(DbSyncColumnDescription x, DbSyncColumnDescription y)
        {
            return string.Equals(x.UnquotedName, y.UnquotedName, System.StringComparison.InvariantCulture);
        }

        public int GetHashCode(DbSyncColumnDescription obj)
        {
            return obj.UnquotedName.GetHashCode();
        }

        #endregion
    }
}
