/*
 * Adapts the generic sync connection to Oracle. It supplies double-quote identifier quoting, a
 * default schema taken from the connection's user id, a 30-character name limit, and fixed name
 * templates for Oracle-only objects such as sequences, insert triggers and the row version table.
 * It creates and drops store objects in dependency order, and its DROP statements ignore the
 * matching "does not exist" error code. It also renders the trigger and procedure SQL fragments
 * from primary key and filter columns, and it builds schema restriction arrays and parameter
 * metadata for catalog lookups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using Devart.Data.Synchronization;
using Microsoft.Synchronization.Data;

namespace Devart.Data.Oracle.Synchronization
{
  /// <summary>
  /// A database connection to Oracle server. 
  /// </summary>
  internal class OracleSyncConnection : SyncConnection
  {
    public OracleSyncConnection(DbConnection dbConnection)
      : base(dbConnection)
    {
    }

    /// <summary>
    /// Gets a value indicating quote character would be used by Oracle. 
    /// </summary>
    public override string Quote
    {
      get
      {
        // GetColumnName wraps every column name in this quote, so column names are used as
        // case-sensitive quoted identifiers in generated SQL.
        return "\"";
      }
    }

    string defaultSchema;
    /// <summary>
    /// Gets a value indicating default schema would be used by Oracle server. Default value is the upper-cased user id of the connection. 
    /// </summary>
    public override string DefaultSchema
    {
      get
      {
        // Falls back to the connection's user id, upper-cased, on every read while no schema is
        // set (for example "scott" becomes "SCOTT"). The cast throws InvalidCastException if the
        // wrapped connection is not an OracleConnection.
        return defaultSchema ?? ((OracleConnection)DbConnection).UserId.ToUpper();
      }
      set
      {
        defaultSchema = value;
      }
    }

    /// <summary>
    /// Gets to the maximum supported length for a name.
    /// </summary>
    protected override int MaxNameLength
    {
      // Matches Oracle's traditional 30-character identifier limit.
      get { return 30; }
    }

    public override DbParameter CreateParameter()
    {
      // Parameters are created as OracleParameter so that OracleDbType can be set;
      // GetFilterParameterDefinition casts to that type.
      return new OracleParameter();
    }

    public override string GetNameTemplate(SyncObjectType syncObjectType)
    {
      // Oracle-only object types get fixed names here. For example, ScopeInfoSequence yields
      // "seq_scopeinfo", and every other type is named by the base class.
      switch (syncObjectType)
      {
        case SyncObjectType.ScopeInfoInsertTrigger:
          return "ScopeInfoInsertTrigger";
        case SyncObjectType.ScopeTemplateInsertTrigger:
          return "ScopeTemplateInsertTrigger";
        case SyncObjectType.ScopeTemplateSequence:
          return "seq_scopetemplate";
        case SyncObjectType.ScopeInfoSequence:
          return "seq_scopeinfo";
        case SyncObjectType.RowVersionTable:
          return "rowversions";
      }
      return base.GetNameTemplate(syncObjectType);
    }

    public override void DropFunction(string functionName)
    {
      // 4043 is ORA-04043 (object does not exist), so dropping a missing function is a no-op.
      TryDropDbObject("DROP FUNCTION " + functionName, 4043);
    }

    public override void DropProcedure(string procedureName)
    {
      TryDropDbObject("DROP PROCEDURE " + procedureName, 4043);
    }

    public override void DropTrigger(string tableName, string triggerName)
    {
      // 4080 is ORA-04080 (trigger does not exist), and the trigger is dropped by its name alone.
      TryDropDbObject("DROP TRIGGER " + triggerName, 4080);
    }

    public override void DropTable(string tableName)
    {
      // 942 is ORA-00942 (table or view does not exist).
      TryDropDbObject("DROP TABLE " + tableName, 942);
    }

    /// <summary>
    /// Only an OracleException whose Code equals ignoredCode is swallowed. Other Oracle codes and
    /// all other exception types are rethrown with their original stack.
    /// </summary>
    private void TryDropDbObject(string commandText, int ignoredCode)
    {
      try
      {
        ExecuteCommand(commandText);
      }
      catch (OracleException e)
      {
        if (e.Code != ignoredCode)
          throw;
      }
    }

    /// <summary>
    /// The row version table and the three sequences come first, and the two insert triggers come
    /// last. CreateObject gives those triggers sequence and scope table names, so those objects
    /// must exist before the triggers are created.
    /// </summary>
    public override void CreateStoreObjects()
    {
      CreateObject(SyncObjectType.RowVersionTable);
      CreateObject(SyncObjectType.TimestampSequence);
      CreateObject(SyncObjectType.ScopeInfoSequence);
      CreateObject(SyncObjectType.ScopeTemplateSequence);
      base.CreateStoreObjects();

      CreateObject(SyncObjectType.ScopeInfoInsertTrigger);
      CreateObject(SyncObjectType.ScopeTemplateInsertTrigger);
    }

    /// <summary>
    /// Triggers are dropped before base.DropStoreObjects, and the sequences are dropped after it,
    /// roughly mirroring the creation order in CreateStoreObjects.
    /// </summary>
    public override void DropStoreObjects()
    {
      DropObject(SyncObjectType.RowVersionTable);

      DropObject(SyncObjectType.ScopeInfoInsertTrigger);
      DropObject(SyncObjectType.ScopeTemplateInsertTrigger);

      base.DropStoreObjects();

      DropSequence(GetFullName(SyncObjectType.TimestampSequence));
      DropSequence(GetFullName(SyncObjectType.ScopeTemplateSequence));
      DropSequence(GetFullName(SyncObjectType.ScopeInfoSequence));
    }

    public override void DropSpecificObjects()
    {
      DropObject(SyncObjectType.RowVersionTable);
    }

    public override void CreateObject(SyncObjectType type, string name, object parameters)
    {
      switch (type)
      {
        case SyncObjectType.UpdateScopeInfoProcedure:
          // The update-scope-info procedure template needs the scope info table name, so it is
          // substituted here instead of using the caller's parameters.
          base.CreateObject(type, name, new
          {
            ScopeInfoTable = GetFullName(SyncObjectType.ScopeInfoTable)
          });
          return;
        // The trigger template receives the scope info sequence name, built with GetObjectName and
        // null first arguments, plus the full scope info table name. The caller's parameters are
        // ignored.
        case SyncObjectType.ScopeInfoInsertTrigger:
          base.CreateObject(type, name, new
          {
            Sequence = GetObjectName(null, null, GetNameTemplate(SyncObjectType.ScopeInfoSequence)),
            ScopeInfoTable = GetFullName(SyncObjectType.ScopeInfoTable)
          });
          return;
        // The scope templates table is passed under the ScopeInfoClientTable property name, which
        // is the placeholder this trigger's template is filled from.
        case SyncObjectType.ScopeTemplateInsertTrigger:
          base.CreateObject(type, name, new
          {
            Sequence = GetObjectName(null, null, GetNameTemplate(SyncObjectType.ScopeTemplateSequence)),
            ScopeInfoClientTable = GetFullName(SyncObjectType.ScopeTemplatesTable)
          });
          return;
        // The timestamp procedure is given the timestamp sequence and the row version table
        // instead of the caller's parameters.
        case SyncObjectType.GetNewTimestampProcedure:
          base.CreateObject(type, name, new
          {
            Sequence = GetObjectName(null, null, GetNameTemplate(SyncObjectType.TimestampSequence)),
            RowVersion = GetFullName(SyncObjectType.RowVersionTable)
          });
          return;
      }
      // Every other object type uses the caller's parameters unchanged.
      base.CreateObject(type, name, parameters);
    }

    public override string EscapeGuid(Guid guid)
    {
      // Emits the 16 bytes from ToByteArray as hex. The first three fields come out byte-reversed,
      // so Guid 00112233-4455-6677-8899-aabbccddeeff becomes '33221100554477668899AABBCCDDEEFF',
      // not the ToString digit order.
      return string.Format("'{0}'", BitConverter.ToString(guid.ToByteArray()).Replace("-", ""));
    }

    public override TableTemplateParameters CreateTableTemplateParameters(string tableName, string trackingTableName, string trackingTableNameShort, IEnumerable<DbSyncColumnDescription> columns, IEnumerable<DbSyncColumnDescription> filterColumns, IEnumerable<DbParameter> filterParameters, string filterClause)
    {
      TableTemplateParameters result = base.CreateTableTemplateParameters(tableName, trackingTableName, trackingTableNameShort, columns, filterColumns, filterParameters, filterClause);

      // This is a deferred query, so it is re-evaluated by each of the conversions below.
      IEnumerable<DbSyncColumnDescription> primaryKeyColumns = columns.Where(c => c.IsPrimaryKey);

      // Yields a key match against the inserted row. For keys ID and CODE the result is "ID" =
      // :newrow."ID" AND "CODE" = :newrow."CODE", with the names in double quotes.
      result.TriggerInsertCheckCondition = ConvertColumnsList(primaryKeyColumns,
        (DbSyncColumnDescription column) => string.Format("{0} = :newrow.{0}", GetColumnName(column)),
        " AND ");

      // The final Union with TrackingTableColumnComparer removes duplicates across the whole
      // combined sequence, so a filter column that is also a key appears only once.
      var targetTableColumns = primaryKeyColumns.Union(filterColumns).Union(GetTrackingTableColumns(trackingTableName), new TrackingTableColumnComparer());
      var pureFilterColumns = filterColumns.Union(GetTrackingTableColumns(trackingTableName), new TrackingTableColumnComparer());

      // The column list and the values list enumerate the same sequence, so position N in one
      // matches position N in the other.
      result.TriggerInsertColumnsList = ConvertColumnsList(targetTableColumns,
        GetColumnName,
        ",\n          ");
      result.TriggerInsertValuesList = ConvertColumnsList(targetTableColumns,
        column => string.Format(":newrow.{0}", GetColumnName(column)),
        ",\n          ");
      // With no filter or tracking columns this is empty, so the template adds no dangling comma.
      // A filter column REGION gives , "REGION" = :newrow."REGION".
      result.TriggerFilterUpdateColumns = (pureFilterColumns.Count() == 0) ?
        string.Empty :
        string.Format(", {0}", ConvertColumnsList(pureFilterColumns,
          column => string.Format("{0} = :newrow.{0}", GetColumnName(column)),
          ",  "));
      // Update and delete triggers locate the tracking row by the old row's key values.
      result.TriggerUpdateDeleteCondition = ConvertColumnsList(primaryKeyColumns,
        column => string.Format("{0} = :oldrow.{0}", GetColumnName(column)),
        " AND ");
      result.RowVersion = GetFullName(SyncObjectType.RowVersionTable);

      return result;
    }

    public override void AddNewFilterColumn(string trackingTable, IEnumerable<DbSyncColumnDescription> newFilterColumns)
    {

      // Does nothing for an empty set. Two columns produce ALTER TABLE trk ADD ( def1, def2), with
      // each definition coming from GetColumnDefinition.
      if (newFilterColumns.Count() > 0)
      {
        StringBuilder cmdText = new StringBuilder();
        cmdText.Append(string.Format("ALTER TABLE {0} ADD ( ", trackingTable));

        for (int i = 0; i < newFilterColumns.Count(); i++)
        {
          // The column definitions are separated by commas.
          if (i > 0)
            cmdText.Append(", ");
          cmdText.Append(GetColumnDefinition(newFilterColumns.ElementAt(i)));
        }
        cmdText.Append(")");

        ExecuteCommand(cmdText.ToString());
      }

    }

    /// <summary>
    /// Returns, without executing it, a correlated UPDATE that copies filter column values from the
    /// base table into matching tracking rows. For key ID and filter REGION the result is UPDATE
    /// trk t SET (t."REGION") = ( Select "REGION" FROM tbl m WHERE m."ID" = t."ID" ).
    /// </summary>
    public override string PopulateTrackingTableNewFilterColumns(string tableName, string trackingTableName,
      IEnumerable<DbSyncColumnDescription> primaryKey, IEnumerable<DbSyncColumnDescription> filterColumns)
    {
      StringBuilder filterColumnList = new StringBuilder();
      StringBuilder joinConditions = new StringBuilder();
      StringBuilder selectList = new StringBuilder();

      bool first = true;
      foreach (var pkColumn in primaryKey)
      {
        if (!first)
          joinConditions.Append(" AND ");

        joinConditions.Append(string.Format("m.{0} = t.{0}", GetColumnName(pkColumn)));
        first = false;
      }

      first = true;
      foreach (var filterColumn in filterColumns)
      {
        // Filter columns that are also key columns, compared with TrackingTableColumnComparer, are
        // left out of both the SET list and the select list.
        if (!primaryKey.Contains(filterColumn, new TrackingTableColumnComparer()))
        {
          if (!first)
          {
            filterColumnList.Append(", ");
            selectList.Append(", ");
          }

          filterColumnList.Append(string.Format("t.{0}", GetColumnName(filterColumn)));
          selectList.Append(GetColumnName(filterColumn));
          first = false;
        }
      }

      return string.Format(
        "UPDATE {0} t\r\n" +
        "SET ({2}) = ( Select {4}\r\n" +
        "FROM {1} m\r\n" +
        "WHERE {3} )",
        trackingTableName, tableName, filterColumnList, joinConditions, selectList);
    }

    public override void AddScopeConfigEntry(Guid configId, string data)
    {
      // Data of 4000 characters or more is bound as a CLOB parameter instead of being placed
      // inline. When a script is being recorded, the base path is used regardless of length.
      if (data.Length >= 4000 && !IsScriptRecording)
      {
        string commandText = string.Format(
            "INSERT INTO {2} (config_id, config_data, scope_status) VALUES({0}, {1}, 'P')",
                                            EscapeGuid(configId),
                                              ":p1", GetFullName(SyncObjectType.ScopeConfigTable));
        // The name "p1" matches the :p1 placeholder in the command text.
        DbParameter[] parameters = new OracleParameter[] { new OracleParameter("p1", OracleDbType.Clob) { Value = data } };
        ExecuteCommandWithParams(commandText, parameters);
      }
      else
        base.AddScopeConfigEntry(configId, data);
    }

    protected override string GenerateTemplate(string templateName, string objectName, object parameters)
    {
      // Name is injected before the other parameters, and CRLF line endings are then converted to
      // LF in the finished text.
      return base.GetTemplate(templateName).InjectSingleValue("Name", objectName).Inject(parameters).Replace("\r\n", "\n");
    }

    protected override string LocalCreatePeerTimestamp
    {
      // Each evaluation of this expression takes the next value of the timestamp sequence.
      get { return string.Format("{0}.nextval", GetFullName(SyncObjectType.TimestampSequence)); }
    }

    protected override void GetDataType(DataRow columnDesc, out string type,
        out int length, out int precision, out int scale, out bool nullable)
    {
      type = (string)columnDesc["DataType"];
      // A null Length, Precision or Scale becomes 0.
      length = columnDesc.IsNull("Length") ? 0 : Convert.ToInt32(columnDesc["Length"]);
      precision = columnDesc.IsNull("Precision") ? 0 : Convert.ToInt32(columnDesc["Precision"]);
      scale = columnDesc.IsNull("Scale") ? 0 : Convert.ToInt32(columnDesc["Scale"]);
      // Only "N", in any case, means not nullable. Any other value, including DBNull (whose
      // ToString is empty), means nullable.
      nullable = columnDesc["nullable"].ToString().Equals("N", StringComparison.InvariantCultureIgnoreCase) ? false : true;
    }

    protected override string GetColumnTypeParameterDefinition(DbSyncColumnDescription column)
    {
      // Removes everything from the first "(" to the last ")", so "VARCHAR2(50)" becomes
      // "VARCHAR2" and "NUMBER(10,2)" becomes "NUMBER", as PL/SQL parameter declarations take no
      // size.
      return Regex.Replace(column.Type, @"(\(.*\))", "");
    }

    protected override void DeriveParameters(IDbCommand command)
    {
      // Deriving parameters queries the server, so the connection is opened if needed and left
      // open afterwards.
      if (command.Connection.State != ConnectionState.Open)
        command.Connection.Open();

      OracleCommandBuilder.DeriveParameters((OracleCommand)command);

      // Drops the derived parameter named RESULT, if there is one, before the remaining parameters
      // are renamed.
      if (command.Parameters.Contains("RESULT"))
        command.Parameters.Remove(command.Parameters["RESULT"]);

      foreach (DbParameter param in command.Parameters)
      {
        // Names are lower-cased, and a "p_" prefix maps to a source column. For example,
        // P_CUSTOMER_ID becomes p_customer_id with SourceColumn customer_id.
        param.ParameterName = param.ParameterName.ToLower();

        if (param.ParameterName.StartsWith("p_"))
        {
          param.SourceColumn = param.ParameterName.Substring(2);
        }
      }
    }

    protected override string GetColumnTypeDefinition(DbSyncColumnDescription column)
    {
      // nullString starts with a space and the formats add another, giving for example
      // "VARCHAR2(50)  NOT NULL" or "DATE  NULL".
      string nullString = column.IsNullable ? " NULL" : " NOT NULL";
      if (string.IsNullOrEmpty(column.Size))
        return string.Format("{0} {1}", column.Type, nullString);
      return string.Format("{0}({1}) {2}", column.Type, column.Size, nullString);
    }

    protected override string GetFilterParameterDefinition(DbParameter filterParameter)
    {
      // Uses the OracleDbType enum name as the type, for example "region VarChar". The parameter
      // must be an OracleParameter or the cast throws.
      return string.Format("{0} {1}", filterParameter.ParameterName, ((OracleParameter)filterParameter).OracleDbType.ToString());
    }

    /// <summary>
    /// Returns schema and table restrictions. The schema falls back to DefaultSchema when the name
    /// has none.
    /// </summary>
    protected override string[] GetTableConstraints(string name)
    {
      string unquotedSchema, unquotedTable;
      ParseObjectName(name, out unquotedSchema, out unquotedTable);

      if (unquotedSchema == null)
        unquotedSchema = DefaultSchema;

      return new string[] { unquotedSchema, unquotedTable };
    }

    protected override List<string> GetPrimaryKeys(string tableName)
    {
      // EndConnection sits in the finally block, so it runs even when the query or the reader
      // throws.
      BeginConnection();
      try
      {
        var result = new List<string>();

        using (DbCommand cmd = DbConnection.CreateCommand())
        {
          // The table name is matched exactly, and the primary key constraint must belong to the
          // same owner.
          cmd.CommandText = @"Select column_name FROM ALL_CONS_COLUMNS WHERE CONSTRAINT_NAME IN ( SELECT CONSTRAINT_NAME FROM ALL_CONSTRAINTS where CONSTRAINT_TYPE = 'P' and OWNER=:owner ) and OWNER=:owner and table_name = :table_name ORDER BY POSITION ";

          // The owner is the schema that is part of tableName, or DefaultSchema without one.
          string[] schemaAndTable = GetTableConstraints(tableName);

          // The :owner parameter is referenced twice in the query but bound once by name. A null
          // value is sent as DBNull.
          DbParameter ownerParameter = cmd.CreateParameter();
          ownerParameter.ParameterName = "owner";
          ownerParameter.Value = (object)schemaAndTable[0] ?? DBNull.Value;
          cmd.Parameters.Add(ownerParameter);

          DbParameter tableParameter = cmd.CreateParameter();
          tableParameter.ParameterName = "table_name";
          tableParameter.Value = (object)schemaAndTable[1] ?? DBNull.Value;
          cmd.Parameters.Add(tableParameter);

          using (DbDataReader reader = cmd.ExecuteReader())
          {
            // ORDER BY POSITION makes the list follow the key's column order. A non-string value
            // is added as null.
            while (reader.Read())
            {
              result.Add(reader["column_name"] as string);
            }
          }
        }

        return result;
      }
      finally
      {
        EndConnection();
      }
    }

    /// <summary>
    /// The same schema fallback applies here, with an array shaped as schema, null, procedure.
    /// </summary>
    protected override string[] GetProcedureConstraints(string name)
    {
      string unquotedSchema, unquotedSproc;
      ParseObjectName(name, out unquotedSchema, out unquotedSproc);

      if (unquotedSchema == null)
        unquotedSchema = DefaultSchema;
      return new string[] { unquotedSchema, null, unquotedSproc };
    }

    /// <summary>
    /// The array is shaped as schema, table, null.
    /// </summary>
    protected override string[] GetTableColumnsConstraints(string name)
    {
      string unquotedSchema, unquotedTable;
      ParseObjectName(name, out unquotedSchema, out unquotedTable);

      if (unquotedSchema == null)
        unquotedSchema = DefaultSchema;

      return new string[] { unquotedSchema, unquotedTable, null };
    }

    protected override string[] GetTriggerConstraints(string name)
    {
      string unquotedSchema, unquotedTrigger;
      ParseObjectName(name, out unquotedSchema, out unquotedTrigger);

      if (unquotedSchema == null)
        unquotedSchema = DefaultSchema;

      return new string[] { unquotedSchema, unquotedTrigger };
    }

    protected override string[] GetSequenceConstraints(string name)
    {
      string unquotedSchema, unquotedSequence;
      ParseObjectName(name, out unquotedSchema, out unquotedSequence);

      if (unquotedSchema == null)
        unquotedSchema = DefaultSchema;

      return new string[] { unquotedSchema, unquotedSequence };
    }

    protected override string GetColumnName(DbSyncColumnDescription column)
    {
      // Wraps the unquoted name in Quote, so column ID becomes "ID" in double quotes.
      return string.Format("{1}{0}{1}", column.UnquotedName, Quote);
    }

    protected override string GetSequenceTimestampName()
    {
      // Built the same way as the Sequence values passed in CreateObject, whereas
      // LocalCreatePeerTimestamp uses GetFullName.
      return GetObjectName(null, null, GetNameTemplate(SyncObjectType.TimestampSequence));
    }
  }
}
