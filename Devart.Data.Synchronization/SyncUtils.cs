/*
 * Shared helpers for the synchronization code. It maps sync object kinds to database object
 * categories and defines fixed ordered groups of those kinds. It also provides XML serialization
 * to and from strings and a property bag of text fragments and counts for table templates.
 * SyncDescriptionBuilder builds DbSyncScopeDescription and DbSyncTableDescription objects, either
 * from a stored scope configuration or from the live column schema of a table.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using Microsoft.Synchronization.Data;

namespace Devart.Data.Synchronization
{
	#region SyncObjectTypeUtils
	static class SyncObjectTypeUtils
	{
		/// <summary>
		/// Groups each sync object kind into sequence, table, trigger, procedure or function; any
		/// value without a case throws ArgumentException.
		/// </summary>
		public static DatabaseObjectType GetSyncObjectDatabaseType(SyncObjectType syncObjectType)
		{
			switch (syncObjectType)
			{
				case SyncObjectType.TimestampSequence: case SyncObjectType.ScopeInfoSequence: case SyncObjectType.ScopeTemplateSequence:
					return DatabaseObjectType.Sequence;

				case SyncObjectType.Table: case SyncObjectType.SchemaInfoTable: case SyncObjectType.TrackingTable: 
				case SyncObjectType.ScopeInfoTable: case SyncObjectType.ScopeConfigTable: case SyncObjectType.ScopeParametersTable:
				case SyncObjectType.ScopeTemplatesTable: case SyncObjectType.RowVersionTable: case SyncObjectType.SequencesTable:
					return DatabaseObjectType.Table;

				case SyncObjectType.InsertTrigger: case SyncObjectType.UpdateTrigger: 
				case SyncObjectType.DeleteTrigger: case SyncObjectType.ScopeInfoInsertTrigger: case SyncObjectType.ScopeTemplateInsertTrigger:
					return DatabaseObjectType.Trigger;
					
				case SyncObjectType.ApplyInsertProcedure: case SyncObjectType.ApplyUpdateProcedure: case SyncObjectType.ApplyDeleteProcedure:
				case SyncObjectType.InsertMetadataProcedure: case SyncObjectType.UpdateMetadataProcedure: 
				case SyncObjectType.DeleteMetadataProcedure: case SyncObjectType.SelectChangesProcedure: 
				case SyncObjectType.SelectRowProcedure: case SyncObjectType.GetNewTimestampProcedure: case SyncObjectType.UpdateScopeInfoProcedure:
					return DatabaseObjectType.Procedure;

				// The only kind that maps to a function.
				case SyncObjectType.GetNewTimestampFunction:
					return DatabaseObjectType.Function;

				default:
					throw new ArgumentException("syncObjectType");
			}
		}
	}
	#endregion

	#region SyncObjectTypeGroups
	static class SyncObjectTypeGroups
	{
		/// <summary>
		/// The ten kinds grouped as store objects: the metadata tables plus the timestamp and
		/// scope-info procedures. The array is public and mutable, so writes by callers change it
		/// for all users.
		/// </summary>
		public static SyncObjectType[] StoreObjects = new[]
		{
			SyncObjectType.Table, SyncObjectType.SchemaInfoTable, SyncObjectType.TrackingTable, SyncObjectType.ScopeInfoTable, 
			SyncObjectType.ScopeConfigTable, SyncObjectType.ScopeParametersTable, SyncObjectType.ScopeTemplatesTable, 
			SyncObjectType.RowVersionTable, SyncObjectType.GetNewTimestampProcedure, SyncObjectType.UpdateScopeInfoProcedure
		};

		// The order of these objests is important. Insert trigger must go first.
		public static SyncObjectType[] TableTriggers = new[]{SyncObjectType.InsertTrigger, SyncObjectType.UpdateTrigger, SyncObjectType.DeleteTrigger};

		// The order of these objests is important.
		public static SyncObjectType[] TableProcedures = new[]{SyncObjectType.SelectChangesProcedure, SyncObjectType.SelectRowProcedure, SyncObjectType.ApplyInsertProcedure, 
															   SyncObjectType.ApplyUpdateProcedure, SyncObjectType.ApplyDeleteProcedure, SyncObjectType.InsertMetadataProcedure,
															   SyncObjectType.UpdateMetadataProcedure, SyncObjectType.DeleteMetadataProcedure};
	}
	#endregion

	#region SyncUtils
	static class SyncUtils
	{
		/// <summary>
		/// Serializes through an XmlWriter over a StringBuilder; with the declaration omitted, the
		/// string starts directly at the root element.
		/// </summary>
		public static string SerializeObject<T>(T value)
		{
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

			StringBuilder sb = new StringBuilder();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = true;
			XmlWriter writer = XmlWriter.Create(sb, settings);
			xmlSerializer.Serialize(writer, value);

			return sb.ToString();
		}

		/// <summary>
		/// Setting XmlResolver to null stops the reader from resolving external resources such as
		/// external DTDs or entities. A null value makes the StringReader constructor throw
		/// ArgumentNullException.
		/// </summary>
		public static T DeserializeObject<T>(string value)
		{
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.XmlResolver = null;
			return (T)xmlSerializer.Deserialize(XmlReader.Create(new StringReader(value), settings));
		}
	}
	#endregion

	#region TableTemplateParameters
	/// <summary>
	/// Plain holder of string fragments and two counts; nothing here fills or checks them.
	/// </summary>
	class TableTemplateParameters
	{
		public string ScopeInfoTable { get; set; }
		public string Table { get; set; }
		public string TrackingTable { get; set; }
		public string TrackingTableNameShort { get; set; }

		public string TableAlias { get; set; }
		public string TrackingTableAlias { get; set; }

		// -=-=- Defferent Columns Lists -=-=-
		public string ColumnsDefinition { get; set; }
		public string PrimaryKeyColumnsDefinition { get; set; }
		public string FilterColumnsDefinition { get; set; }

		public string PrimaryKeyColumns { get; set; }
		public string PrimaryKeyParametersDefinition { get; set; }
		public string ParametersDefinition { get; set; }
		public string FilterParametersDefinition { get; set; }

		public string TableNonPkColumnsList { get; set; }
		public string TrackingTablePkColumnsList { get; set; }

		// -=-=- insert -=-=-
		public string TableInsertColumns { get; set; }
		public string TableInsertParameters { get; set; }
		public string InsertPrimaryKeyColumns { get; set; }
		public string InsertPrimaryKeyParameters { get; set; }

		// -=-=- update -=-=-
		public string TableUpdateColumns { get; set; }

		// -=-=- conditions -=-=-
		public string TablePrimaryKeyColumnsList { get; set; }
		public string TablePrimaryKeyCondition { get; set; }
		public string TrackingTablePrimaryKeyCondition { get; set; }
		public string TrackingTablePrimaryKeyConditionWithoutAlias { get; set; }
		public string JoinCondition { get; set; }
		public string FilterCondition { get; set; }

		// -=-=- trigger -=-=-
		public string TriggerInsertCheckCondition { get; set; }
		public string TriggerInsertColumnsList { get; set; }
		public string TriggerInsertValuesList { get; set; }
		public string TriggerFilterUpdateColumns { get; set; }
		public string TriggerUpdateDeleteCondition { get; set; }

		// -============- counts constants -=============-
		public int TableNonPkColumnsListCount { get; set; }
		public int TrackingTablePkColumnsListCount { get; set; }

		// -============- timestamp procedure -============-
		public string GetNewTimestamp { get; set; }
		public string SequencesTableName { get; set; }
		public string SequenceTimestamp { get; set; }
		public string RowVersion { get; set; }
	}
	#endregion

	static class SyncDescriptionBuilder
	{
		/// <summary>
		/// Sets the connection's DefaultObjectPrefix and DefaultSchema first, and these stay set
		/// after the method returns. It then builds one table description per adapter
		/// configuration, in stored order, with the unquoted table name, the global name and the
		/// stored columns.
		/// </summary>
		public static DbSyncScopeDescription GetDescriptionForScope(SyncConnection syncConnection, string objectPrefix, 
			string objectSchema, string scopeName)
		{
			syncConnection.DefaultObjectPrefix = objectPrefix;
			syncConnection.DefaultSchema = objectSchema;
			
			syncConnection.VerifyRuntimeAndSchemaVersionsMatch(true);

			DbSyncScopeDescription description = new DbSyncScopeDescription(scopeName);

			foreach (SyncProviderAdapterConfiguration adapterCfg in syncConnection.ReadScopeConfiguration(scopeName).AdapterConfigurations)
			{
				DbSyncTableDescription tableDesc = new DbSyncTableDescription(syncConnection.UnquoteName(adapterCfg.TableName));
				tableDesc.GlobalName = adapterCfg.GlobalTableName;
				
				foreach (DbSyncColumnDescription column in adapterCfg.Columns)
					tableDesc.Columns.Add(column);

				description.Tables.Add(tableDesc);
			}

			return description;
		}

		public static DbSyncTableDescription GetDescriptionForTable(SyncConnection syncConnection, string tableName)
		{
			// An empty column list means no filter, so every column of the table is included.
			return GetDescriptionForTable(syncConnection, tableName, new List<string>());
		}

		public static DbSyncTableDescription GetDescriptionForTable(SyncConnection syncConnection, string tableName,
			IEnumerable<string> columnNames)
		{
			// Only null is rejected; an empty sequence is valid and means all columns.
			if (columnNames == null)
				throw new ArgumentNullException("columnNames");

			DbSyncTableDescription tableDescription = new DbSyncTableDescription(tableName);
			FillColumns(syncConnection, tableDescription, columnNames);
			return tableDescription;
		}
		
		private static void FillColumns(SyncConnection syncConnection, DbSyncTableDescription table, IEnumerable<string> columnFilter)
		{
			// When QuoteTable is set, the name is wrapped in the connection's quote string; for
			// example, a quote of " and the name Orders give "Orders".
			string tableName = syncConnection.QuoteTable 
				? string.Format("{0}{1}{0}", syncConnection.Quote, table.UnquotedLocalName) 
				: table.UnquotedLocalName;

			List<DbSyncColumnDescription> schemaColumns = syncConnection.GetTableColumns(tableName);

			// An empty column list is treated as a missing table and raises a plain Exception
			// naming it.
			if (Enumerable.Count<DbSyncColumnDescription>(schemaColumns) == 0)
				throw new Exception(string.Format("Table not found {0}", table.UnquotedLocalName));

			foreach (DbSyncColumnDescription schemaColumn in schemaColumns)
			{
				bool include = true;

				// When a filter is given, schema columns are kept in schema order if their
				// unquoted name matches under the connection's comparer. Example: schema [Id,
				// Name, Price] with filter [price, id] and a case-insensitive comparer gives [Id,
				// Price]. Filter names that match no column are ignored.
				if (Enumerable.Count<string>(columnFilter) > 0)
					include = Enumerable.Contains<string>(columnFilter, schemaColumn.UnquotedName, syncConnection.StringComparator());

				if (include)
					table.Columns.Add(schemaColumn);
			}
		}
	}

}
