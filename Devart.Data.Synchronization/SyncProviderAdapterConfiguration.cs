using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Synchronization.Data;

namespace Devart.Data.Synchronization
{
    /// <summary>
    /// Represents the synchronization adapter configuration.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings")]
    public class SyncProviderAdapterConfiguration
    {
        /// <summary>
        /// Initializesa new class instance.
        /// </summary>
        public SyncProviderAdapterConfiguration()
        {
            // Every collection starts empty. A configuration deserialized without any Col,
            // FilterCol or FilterParam elements therefore still has empty collections rather than
            // null, and ConfigurateAdapter can loop over Columns and FilterParameters without
            // checks.
            Columns = new Collection<DbSyncColumnDescription>();
            // The short XML names on the properties (Col, DelTrig, InsProc, SelChngProc and so on)
            // are the stored format. Renaming one means scope configurations that are already
            // stored no longer bind to that property.
            FilterColumns = new Collection<string>();
            // Child elements the serializer does not recognise are collected in UnmappedElements,
            // so they are written back on save instead of being dropped.
            FilterParameters = new Collection<SyncProviderFilterParameter>();
        }

        /// <summary>
        /// Gets or sets a table column descriptions.
        /// </summary>
        /// <value>The synchronization column definitions.</value>
        [XmlElement("Col")]
        public Collection<DbSyncColumnDescription> Columns { get; set; }

        /// <summary>
        /// Gets or sets the name of the delete trigger.
        /// </summary>
        /// <value>The name of the delete trigger.</value>
        [XmlAttribute("DelTrig")]
        public string DeleteTriggerName { get; set; }

        /// <summary>
        /// Gets or sets the filter SQL WHERE clause.
        /// </summary>
        /// <value>The filter SQL WHERE clause.</value>
        [XmlElement("FilterClause")]
        public string FilterClause { get; set; }

        /// <summary>
        /// Gets a collection containing column names to include as WHERE clause conditions when the tracking table is queried for a snapshot of table changes.
        /// </summary>
        /// <value>A collection of column names to include as WHERE clause conditions when querying the tracking table for a snapshot of changes.</value>
        [XmlElement("FilterCol")]
        public Collection<string> FilterColumns { get; set; }

        /// <summary>
        /// Gets a collection consisting of all the valid parameters passed as WHERE conditions when querying the tracking table and all other synchronization job tables for changes.
        /// </summary>
        /// <value>A collection consisting of all the valid parameters passed as WHERE conditions.</value>
        [XmlElement("FilterParam")]
        public Collection<SyncProviderFilterParameter> FilterParameters { get; set; }

        /// <summary>
        /// Gets or sets the global name of the table.
        /// </summary>
        /// <value>The global name of the table.</value>
        [XmlAttribute("GlobalName")]
        public string GlobalTableName { get; set; }

        /// <summary>
        /// Gets or sets the name of the insert trigger.
        /// </summary>
        /// <value>The name of the insert trigger.</value>
        [XmlAttribute("InsTrig")]
        public string InsertTriggerName { get; set; }

        /// <summary>
        /// Gets or sets the name of the update trigger.
        /// </summary>
        /// <value>The name of the update trigger.</value>
        [XmlAttribute("UpdTrig")]
        public string UpdateTriggerName { get; set; }

        internal System.Collections.Generic.IEnumerable<DbSyncColumnDescription> MutableColumns
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets or sets the name of the base table.
        /// </summary>
        /// <value>The name of the base table.</value>
        [XmlAttribute("Name")]
        public string TableName { get; set; }

        /// <summary>
        /// Gets or sets the name of the tracking table.
        /// </summary>
        /// <value>The name of the tracking table.</value>
        /// <remarks>This table holds synchronization metadata for the base table.</remarks>
        [XmlAttribute("TrackingTable")]
        public string TrackingTableName { get; set; }

        /// <summary>
        /// Gets or sets the short name of the tracking table.
        /// </summary>
        /// <value>The short name of the tracking table.</value>
        /// <remarks>This table holds synchronization metadata for the base table.</remarks>
        [XmlAttribute("TrackingTableShort")]
        public string TrackingTableNameShort { get; set; }

        /// <summary>
        /// Used for serializing unknown attributes.
        /// </summary>
        [XmlAnyElement]
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public XmlElement[] UnmappedElements { get; set; }

        /// <summary>
        /// Gets or sets the name of the stored procedure for returing all changes for the base table based upon a timestamp.
        /// </summary>
        /// <value>The name of the stored procedures that return all the changes for the base table based upon a timestamp.</value>
        /// <remarks>This can be a SQL batch or a stored procedure.</remarks>
        [XmlAttribute("SelChngProc")]
        public string SelectChangesProcName { get; set; }

        /// <summary>
        /// Gets or sets the name of the stored procedure for retuning a single item in the base table.
        /// </summary>
        /// <value>The name of the stored procedures that return a single item in the base table.</value>
        /// <remarks>This can be a SQL batch or a stored procedure.</remarks>
        [XmlAttribute("SelRowProc")]
        public string SelectRowProcName { get; set; }

        /// <summary>
        /// Gets or sets the name of the stored procedure used to insert tracking table metadata.
        /// </summary>
        /// <value>The name of the stored procedures used to insert tracking table metadata.</value>
        [XmlAttribute("InsMetaProc")]
        public string InsertMetadataProcName { get; set; }

        /// <summary>
        /// Gets or sets the name of the stored procedure used to update tracking table metadata.
        /// </summary>
        /// <value>The name of the stored procedures used to update tracking table metadata.</value>
        [XmlAttribute("UpdMetaProc")]
        public string UpdateMetadataProcName { get; set; }

        /// <summary>
        /// Gets or sets the name of the stored procedure used to delete tracking table metadata.
        /// </summary>
        /// <value>The name of the stored procedures used to delete tracking table metadata.</value>
        [XmlAttribute("DelMetaProc")]
        public string DeleteMetadataProcName { get; set; }

        /// <summary>
        /// Gets or sets the name of the stored procedure used to insert a row into the host's base table.
        /// </summary>
        /// <value>The name of the stored procedures used to insert a row into the host's base table.</value>
        [XmlAttribute("InsProc")]
        public string InsertProcName { get; set; }

        /// <summary>
        /// Gets or sets the name of the stored procedure used to update a row into the host's base table.
        /// </summary>
        /// <value>The name of the stored procedures used to update a row into the host's base table.</value>
        [XmlAttribute("UpdProc")]
        public string UpdateProcName { get; set; }

        /// <summary>
        /// Gets or sets the name of the stored procedure used to delete a row in the host's base table.
        /// </summary>
        /// <value>The name of the stored procedures used to delete a row in the host's base table.</value>
        [XmlAttribute("DelProc")]
        public string DeleteProcName { get; set; }

        /// <summary>
        /// Maps a per-table object kind to the name stored for it in this configuration. The result
        /// is whatever was deserialized, so it is null when the matching XML attribute was absent.
        /// </summary>
        internal string GetNameForObjectType(SyncObjectType syncObjectType)
        {
            switch (syncObjectType)
            {
                // Table gives the base table name, not GlobalTableName. The global name serves as
                // the adapter's RemoteTableName and as the lookup key of
                // SyncProviderAdapterConfigurationCollection.
                case SyncObjectType.Table:
                    return TableName;
                case SyncObjectType.TrackingTable:
                    return TrackingTableName;
                case SyncObjectType.InsertTrigger:
                    return InsertTriggerName;
                case SyncObjectType.UpdateTrigger:
                    return UpdateTriggerName;
                case SyncObjectType.DeleteTrigger:
                    return DeleteTriggerName;
                // The Apply procedures write rows into the base table. These are the names
                // ConfigurateAdapter binds to the adapter's InsertCommand, UpdateCommand and
                // DeleteCommand.
                case SyncObjectType.ApplyInsertProcedure:
                    return InsertProcName;
                case SyncObjectType.ApplyUpdateProcedure:
                    return UpdateProcName;
                case SyncObjectType.ApplyDeleteProcedure:
                    return DeleteProcName;
                // The metadata procedures maintain rows in the tracking table. They back the
                // adapter's InsertMetadataCommand, UpdateMetadataCommand and
                // DeleteMetadataCommand.
                case SyncObjectType.InsertMetadataProcedure:
                    return InsertMetadataProcName;
                case SyncObjectType.UpdateMetadataProcedure:
                    return UpdateMetadataProcName;
                case SyncObjectType.DeleteMetadataProcedure:
                    return DeleteMetadataProcName;
                // This procedure becomes SelectIncrementalChangesCommand, which is the one adapter
                // command that receives the configured filter parameter values.
                case SyncObjectType.SelectChangesProcedure:
                    return SelectChangesProcName;
                case SyncObjectType.SelectRowProcedure:
                    return SelectRowProcName;
                // Scope-wide kinds such as ScopeInfoTable, UpdateScopeInfoProcedure and
                // GetNewTimestampProcedure have no case here and throw. The provider resolves
                // those through syncConnection.GetFullName instead.
                default:
                    throw new ArgumentException(string.Format("Unsupported SyncObjectType '{0}'", syncObjectType));
            }
        }
    }
}
