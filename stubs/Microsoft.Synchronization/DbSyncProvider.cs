// Stand-in of the sync framework's provider and adapter classes, for the provider base (003) and the Oracle provider (002). There is no sync engine: the host's part is the session start.
using System.Collections.ObjectModel;
using System.Data;

namespace Microsoft.Synchronization
{
    public enum SyncProviderPosition
    {
        Unknown,
        Local,
        Remote
    }

    public class SyncSessionContext
    {
    }
}

namespace Microsoft.Synchronization.Data
{
    /// <summary>
    /// A provider over a database: the scope it syncs, the scope info commands and one adapter a
    /// table.
    /// </summary>
    public class DbSyncProvider
    {
        public DbSyncProvider()
        {
            SyncAdapters = new DbSyncAdapterCollection();
        }

        public virtual IDbConnection Connection { get; set; }

        public string ScopeName { get; set; }

        public string ScopeForgottenKnowledgeColName { get; set; }

        public string ScopeCleanupTimestampColName { get; set; }

        public DbSyncAdapterCollection SyncAdapters { get; private set; }

        public IDbCommand SelectScopeInfoCommand { get; set; }

        public IDbCommand UpdateScopeInfoCommand { get; set; }

        public IDbCommand SelectNewTimestampCommand { get; set; }

        /// <summary>
        /// Called by the host when a session starts; derived providers prepare their commands
        /// here.
        /// </summary>
        public virtual void BeginSession(SyncProviderPosition position, SyncSessionContext syncSessionContext)
        {
        }

        /// <summary>
        /// The transaction under which changes are applied.
        /// </summary>
        protected virtual IDbTransaction CreateApplicationTransaction()
        {
            return Connection.BeginTransaction();
        }

        /// <summary>
        /// The transaction under which changes are enumerated.
        /// </summary>
        protected virtual IDbTransaction CreateEnumerationTransaction()
        {
            return Connection.BeginTransaction();
        }
    }

    /// <summary>
    /// The commands that read and write one table's rows and change metadata.
    /// </summary>
    public class DbSyncAdapter
    {
        public DbSyncAdapter()
        {
            RowIdColumns = new Collection<string>();
        }

        public string TableName { get; set; }

        public string RemoteTableName { get; set; }

        public Collection<string> RowIdColumns { get; private set; }

        public IDbCommand SelectIncrementalChangesCommand { get; set; }

        public IDbCommand SelectRowCommand { get; set; }

        public IDbCommand InsertCommand { get; set; }

        public IDbCommand UpdateCommand { get; set; }

        public IDbCommand DeleteCommand { get; set; }

        public IDbCommand InsertMetadataCommand { get; set; }

        public IDbCommand UpdateMetadataCommand { get; set; }

        public IDbCommand DeleteMetadataCommand { get; set; }

        public IDbCommand SelectMetadataForCleanupCommand { get; set; }
    }

    public class DbSyncAdapterCollection : Collection<DbSyncAdapter>
    {
    }
}
