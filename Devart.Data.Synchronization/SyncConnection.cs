/*
 * Wraps an ADO.NET DbConnection to provision and query a database's synchronization metadata. It
 * builds quoted, schema-qualified names for sync tables, triggers, procedures, sequences and
 * functions, and checks whether they exist through the provider's GetSchema collections. It
 * creates them from embedded .tmpl resources and reads and writes scope, config, parameter and
 * template rows with string-formatted SQL. Connection lifetime is shared state:
 * BeginConnection/EndConnection keep a nesting counter, and the single-shot helpers'
 * OpenConnection/CloseConnection close only a connection this object opened, and only once that
 * counter is back at zero. While script recording is on, ExecuteCommand appends statements to a
 * buffer instead of running them; many virtual members hold defaults a dialect can override.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Synchronization.Data;
using Devart.Data.Synchronization.Base;
using System.Linq;

namespace Devart.Data.Synchronization
{
  #region SyncConnection

  internal class SyncConnection
  {
    #region Fields

    /// <summary>
    /// The schema version this runtime writes into the schema info table when it creates it, and
    /// the one VerifyRuntimeAndSchemaVersionsMatch compares against; GetSyncSchemaInfo also hands
    /// it back, flagged unprovisioned, when neither info table exists.
    /// </summary>
    private static DbSyncSchemaInfo currentVersion = new DbSyncSchemaInfo(2, 1, "");

    /// <summary>
    /// Shared scratch buffer cleared at the start of AddNewFilterColumn, both GetFilterCondition
    /// overloads, GetJoinCondition, ConvertColumnsList and GetFilterParametersDefinition, so each
    /// of these must finish building its string before another of them starts.
    /// </summary>
    private StringBuilder sb = new StringBuilder(300);
    /// <summary>
    /// Applied only to commands built in ExecuteCommand and ExecuteCommandWithParams; the other
    /// queries here keep the provider's default timeout.
    /// </summary>
    private int commandTimeout;
    /// <summary>
    /// Number of BeginConnection calls not yet matched by EndConnection; CloseConnection does
    /// nothing while it is above zero.
    /// </summary>
    private int connectionCounter;
    /// <summary>
    /// Set only when OpenConnection itself opened the connection, so a connection the caller opened
    /// is left open by CloseConnection.
    /// </summary>
    private bool connectionOpened;
    /// <summary>
    /// Holds recorded statements, each followed by ScriptSeparator; BeginScriptRecording empties it
    /// and Script reads it.
    /// </summary>
    private StringBuilder scriptBuilder = new StringBuilder(1000);
    /// <summary>
    /// When true, ExecuteCommand records instead of executing; VerifyRuntimeAndSchemaVersionsMatch
    /// turns it off around its schema read.
    /// </summary>
    protected bool IsScriptRecording;
    
    #endregion

    #region Constructors

    public SyncConnection(DbConnection dbConnection)
    {
      DbConnection = dbConnection;
    }

    #endregion

    #region Public Properties

    public virtual bool QuoteTable
    {
      get { return false; }
    }

    public DbConnection DbConnection { get; set; }

    /// <summary>
    /// Gets or sets the schema.
    /// </summary>
    /// <value>The schema.</value>
    public virtual string DefaultSchema { get; set; }

    /// <summary>
    /// Gets or sets the default object prefix.
    /// </summary>
    /// <value>The default object prefix.</value>
    public string DefaultObjectPrefix { get; set; }

    public virtual string Quote
    {
      // Used both to wrap names in GetObjectName and to strip them in UnquoteName; it is virtual
      // so a dialect can supply its own identifier quote.
      get { return "'"; }
    }

    /// <summary>
    /// Gets or sets the command timeout.
    /// </summary>
    /// <value>The command timeout.</value>
    public int CommandTimeout
    {
      get
      {
        return commandTimeout;
      }
      set
      {
        // Validation runs before the store, so a negative value throws and the previous timeout
        // stays in place.
        ValidateCommandTimeout(value);
        commandTimeout = value;
      }
    }

    /// <summary>
    /// Gets the name of the display database.
    /// </summary>
    /// <value>The name of the display database.</value>
    public virtual string DisplayDatabaseName
    {
      get { return DbConnection.Database; }
    }

    public string ScriptSeparator
    {
      // Appended after every recorded statement, so Script reads as semicolon-terminated
      // statements separated by a blank line.
      get { return ";\n\n"; }
    }

    public string Script
    {
      get { return scriptBuilder.ToString(); }
    }

    #endregion

    #region Public Methods

    public virtual DbParameter CreateParameter()
    {
      // The base returns no parameter; a dialect that needs provider parameters overrides this.
      return null;
    }

    #endregion

    #region Protected Properties

    /// <summary>
    /// Gets the max length of a name.
    /// </summary>
    /// <value>The length of the max name.</value>
    protected virtual int MaxNameLength
    {
      // The longest generated object name TruncateLongName lets through; a dialect lowers it for
      // databases with shorter identifiers.
      get { return 256; }
    }

    #endregion

    #region Public Methods

    #region Instantiation Methods

    /// <summary>
    /// Creates the db command for a stored procedure.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns></returns>
    public IDbCommand CreateDbCommandForStoredProcedure(string name)
    {
      // The command is created but not executed; the caller owns and disposes it.
      var result = DbConnection.CreateCommand();
      
      result.CommandText = name;
      result.CommandType = CommandType.StoredProcedure;

      // The base DeriveParameters does nothing, so the parameter collection stays empty unless a
      // dialect fills it.
      DeriveParameters(result);

      return result;
    }

    #endregion

    #region Object naming methods

    /// <summary>
    /// Unquotes the name.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns></returns>
    public virtual string UnquoteName(string name)
    {
      // Null or empty names come back unchanged.
      if (string.IsNullOrEmpty(name))
        return name;

      // Quotes are stripped only when both ends carry them; with the default quote "'orders'"
      // becomes "orders" while "'orders" is returned as is.
      if (name.StartsWith(Quote) && name.EndsWith(Quote))
        return name.Substring(Quote.Length, name.Length - 2 * Quote.Length);

      return name;
    }

    /// <summary>
    /// Gets the name template.
    /// </summary>
    /// <param name="syncObjectType">Type of the sync object.</param>
    /// <returns></returns>
    public virtual string GetNameTemplate(SyncObjectType syncObjectType)
    {
      // Templates containing "{0}" are per-table names filled with the table name by
      // TruncateLongName; the others are fixed store-object names that GetFullName uses directly.
      switch (syncObjectType)
      {
        case SyncObjectType.ScopeInfoTable:
          return "scopeinfo";
        case SyncObjectType.SchemaInfoTable:
          return "schemainfo";
        case SyncObjectType.ScopeConfigTable:
          return "scopeconfig";
        case SyncObjectType.ScopeTemplatesTable:
          return "scope_templates";
        case SyncObjectType.ScopeParametersTable:
          return "scope_parameters";
        case SyncObjectType.GetNewTimestampProcedure:
          return "get_newtimestamp";
        case SyncObjectType.UpdateScopeInfoProcedure:
          return "update_scopeinfo";
        case SyncObjectType.TrackingTable:
          return "{0}_tracking";
        case SyncObjectType.InsertTrigger:
          return "{0}_on_insert";
        case SyncObjectType.UpdateTrigger:
          return "{0}_on_update";
        case SyncObjectType.DeleteTrigger:
          return "{0}_on_delete";
        case SyncObjectType.ApplyInsertProcedure:
          return "{0}_insert";
        case SyncObjectType.ApplyUpdateProcedure:
          return "{0}_update";
        case SyncObjectType.ApplyDeleteProcedure:
          return "{0}_delete";
        case SyncObjectType.InsertMetadataProcedure:
          return "{0}_insertmetadata";
        case SyncObjectType.UpdateMetadataProcedure:
          return "{0}_updatemetadata";
        case SyncObjectType.DeleteMetadataProcedure:
          return "{0}_deletemetadata";
        case SyncObjectType.SelectChangesProcedure:
          return "{0}_selectchanges";
        case SyncObjectType.SelectRowProcedure:
          return "{0}_selectrow";
        case SyncObjectType.TimestampSequence:
          return "seq_timestamp";
        case SyncObjectType.SequencesTable:
          return "sequences";
        case SyncObjectType.GetNewTimestampFunction:
          return "get_newtimestampfunc";
        // Any type without a name here, such as one the switch does not list, raises
        // ArgumentException.
        default:
          throw new ArgumentException(string.Format("Unsupported SyncObjectType '{0}'", syncObjectType));
      }
    }

    /// <summary>
    /// Gets the full name of the object.
    /// </summary>
    /// <param name="syncObjectType">Type of the object.</param>
    /// <returns></returns>
    public string GetFullName(SyncObjectType syncObjectType)
    {
      // Uses the connection-wide schema and prefix; for example DefaultSchema "sync",
      // DefaultObjectPrefix "app_" and ScopeInfoTable give "'sync'.'app_scopeinfo'" with the
      // default quote.
      return GetObjectName(DefaultSchema, DefaultObjectPrefix, GetNameTemplate(syncObjectType));
    }

    /// <summary>
    /// Gets the name of the object.
    /// </summary>
    /// <param name="objectSchema">The object schema.</param>
    /// <param name="objectPrefix">The object prefix.</param>
    /// <param name="objectBaseName">The name of the object.</param>
    /// <returns></returns>
    public string GetObjectName(string objectSchema, string objectPrefix, string objectBaseName)
    {
      // The prefix is glued inside the quotes; schema null, prefix "p_" and base "orders" give
      // "'p_orders'".
      var result = String.Format("{2}{0}{1}{2}", objectPrefix, objectBaseName, Quote);

      // The schema is quoted separately and joined with a dot only when one is given.
      if (!string.IsNullOrEmpty(objectSchema))
        result = String.Format("{2}{0}{2}.{1}", objectSchema, result, Quote);
      
      return result;
    }

    /// <summary>
    /// Gets the name of the object.
    /// </summary>
    /// <param name="syncObjectType">Type of the sync object.</param>
    /// <param name="tableName">Name of the table.</param>
    /// <param name="objectSchema">The object schema.</param>
    /// <param name="objectPrefix">The object prefix.</param>
    /// <returns></returns>
    public virtual string GetObjectName(SyncObjectType syncObjectType, string tableName, string objectSchema, string objectPrefix)
    {
      // The prefix is already folded into the truncated name, so null is passed as prefix to avoid
      // adding it twice; table "orders", InsertTrigger and prefix "x_" give
      // "'x_orders_on_insert'".
      return GetObjectName(objectSchema, null, TruncateLongName(objectPrefix, tableName, GetNameTemplate(syncObjectType)));
    }

    /// <summary>
    /// Parses the name of the object.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="schema">The schema.</param>
    /// <param name="objectName">Name of the object.</param>
    public virtual void ParseObjectName(string name, out string schema, out string objectName)
    {
      schema = null;
      objectName = null;
      // Only the first two dot-separated parts are used and nothing is unquoted: "dbo.orders"
      // gives schema "dbo" and object "orders", "a.b.c" gives "a" and "b". The name must not be
      // null.
      string[] nameParts = name.Split(new char[] { '.' });
      if (nameParts.Length > 1)
      {
        schema = nameParts[0];
        objectName = nameParts[1];
      }
      else
        objectName = name;
    }

    #endregion

    #region Public Methods Helper

    /// <summary>
    /// Objects the exists.
    /// </summary>
    /// <param name="syncObjectType">Type of the sync object.</param>
    /// <param name="name">The name.</param>
    /// <returns></returns>
    public bool ObjectExists(SyncObjectType syncObjectType, string name)
    {
      // Dispatches on the database object kind that SyncObjectTypeUtils reports for the sync type;
      // both trigger kinds share TriggerExists.
      switch (SyncObjectTypeUtils.GetSyncObjectDatabaseType(syncObjectType))
      {
        case DatabaseObjectType.Table:
          return TableExists(name);
        case DatabaseObjectType.Trigger:
        case DatabaseObjectType.InternalTrigger:
          return TriggerExists(name);
        case DatabaseObjectType.Procedure:
          return ProcedureExists(name);
        case DatabaseObjectType.Sequence:
          return SequenceExists(name);
        case DatabaseObjectType.Function:
          return FunctionExists(name);
        default:
          throw new ArgumentException(string.Format("Unsupported SyncObjectType '{0}'", syncObjectType));
      }
    }

    public virtual string EscapeGuid(Guid guid)
    {
      // Renders the Guid as a hex literal from ToByteArray, whose first three fields are
      // little-endian: 00112233-4455-6677-8899-aabbccddeeff becomes
      // 0x33221100554477668899AABBCCDDEEFF.
      return string.Format("0x{0}", BitConverter.ToString(guid.ToByteArray()).Replace("-",""));
    }

    public string EscapeString(string value)
    {
      // Doubles embedded single quotes and wraps the value, so O'Brien becomes 'O''Brien'; a null
      // value formats as '' rather than SQL NULL.
      return string.Format("'{0}'", value == null ? null : value.Replace("'", "''"));
    }
    #endregion

    #endregion

    #region Internal Methods

    /// <summary>
    /// Verifies the runtime and schema versions match. If they don't it will throw.
    /// </summary>
    /// <returns></returns>
    internal DbSyncSchemaInfo VerifyRuntimeAndSchemaVersionsMatch(bool throwWhenNotProvisioned)
    {
      // Recording is switched off so the schema read goes to the database instead of into the
      // script; the previous state is put back once both checks pass.
      bool wasScriptRecording = IsScriptRecording;
      IsScriptRecording = false;
      var schemaInfo = GetSyncSchemaInfo();
      // With throwWhenNotProvisioned false, an unprovisioned result is not rejected here and goes
      // on to the version comparison.
      if(throwWhenNotProvisioned && !schemaInfo.IsProvisioned)
      {
        SyncTracer.Error("The current operation could not be completed because the database is not provisioned for sync or you not have permissions to the sync configuration tables.");
        throw new DbNotProvisionedException("The current operation could not be completed because the database is not provisioned for sync or you not have permissions to the sync configuration tables.");
      }
      // Any schema info that differs from currentVersion is logged and raised as
      // DbVersionException, naming both versions.
      if (schemaInfo != currentVersion)
      {
        SyncTracer.Error(string.Format("The Sync Framework runtime version ({0}) does not match the provisioned schema version ({1})", currentVersion, schemaInfo));
        throw new DbVersionException(string.Format("The Sync Framework runtime version ({0}) does not match the provisioned schema version ({1})", currentVersion, schemaInfo));
      }
      IsScriptRecording = wasScriptRecording;
      return schemaInfo;
    }

    internal void UpdateScopeStatus(Guid configId, char status)
    {
      SyncTracer.Info("Updating Scope Config Status of Scope '{0}' to '{1}'", configId, status);

      // The status character is placed raw inside a quoted literal; 'P' is the value
      // AddScopeConfigEntry writes and IsScopeProvisioning counts. Because this goes through
      // ExecuteCommand, it is only recorded while a script is being recorded.
      ExecuteCommand(string.Format("UPDATE {0} SET scope_status = '{1}' WHERE config_id = {2}",
        GetFullName(SyncObjectType.ScopeConfigTable), status, EscapeGuid(configId)));
    }

    internal DbSyncSchemaInfo GetSyncSchemaInfo()
    {
      // The counter keeps the connection open across the nested TableExists and GetTableColumns
      // calls, which would otherwise each open and close it.
      BeginConnection();
      try
      {
        // does the table exist?
        if (!TableExists(GetFullName(SyncObjectType.SchemaInfoTable)))
        {
          // Neither info table exists: the database counts as unprovisioned and currentVersion is
          // returned with IsProvisioned cleared.
          if (!TableExists(GetFullName(SyncObjectType.ScopeInfoTable)))
          {
            var result = currentVersion;
            result.IsProvisioned = false;
            return result;
          }
          // is the older scope info table here?
          if (GetTableColumns(GetFullName(SyncObjectType.ScopeInfoTable)).FirstOrDefault(col => col.UnquotedName.ToLower() == "scope_name") == null)
          {
            SyncTracer.Error("The expected Schema Info Table could not be found in the database.");
            throw new DbProvisioningException("The expected Schema Info Table could not be found in the database.");
          }
          // The 2.0 layout has no schema info table, so its version is inferred rather than read.
          return new DbSyncSchemaInfo(2, 0, "");
        }
        using (var command = DbConnection.CreateCommand())
        {
          command.CommandText = "SELECT schema_major_version, schema_minor_version, schema_extended_info FROM " +
                                GetFullName(SyncObjectType.SchemaInfoTable);

          SyncTracer.Verbose("Reading Schema Version Info");
          using (var reader = command.ExecuteReader())
          {
            // Only the first row is read; an empty schema info table raises DbVersionException.
            if (reader.Read())
              return new DbSyncSchemaInfo(Convert.ToInt32(reader["schema_major_version"]),
                                                     Convert.ToInt32(reader["schema_minor_version"]),
                                                     reader["schema_extended_info"].ToString());
            throw new DbVersionException("The schema info could not be retrieved from the schema info table.");
          }
        }
      }
      finally
      {
        // Balances the BeginConnection above on every path, including the early returns and
        // throws.
        EndConnection();
      }
    }

    internal void ThrowExceptionIfProvisioning(string scopeName)
    {
      // Checks only the named scope (checkForAScope true), so other scopes being provisioned do
      // not block it.
      if (IsScopeProvisioning(scopeName, true))
        throw new DbProvisioningException(string.Format("The runtime encountered an error when attempting to provision scope '{0}'.  This error can be thrown if another scope is also being provisioned at the same time or someone is attempting to synchronize a scope that is currently being provisioned.", scopeName));
    }

    /// <summary>
    /// The column read from each row of the primary-key schema collection in GetPrimaryKeys; a
    /// dialect whose collection names it differently overrides this.
    /// </summary>
    protected virtual string KeyColumnName
    {
      get
      {
        return "Name";
      }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// With checkForAScope set, this counts the scope config rows with status 'P' of the scope info
    /// rows for the given scope name. Without it, this counts all configs with status 'P'. A 2.0
    /// schema or an unprovisioned database always gives false.
    /// </summary>
    private bool IsScopeProvisioning(string scopeName, bool checkForAScope)
    {
      BeginConnection();
      // BeginConnection is taken before the schema read so the connection stays open across the
      // nested calls. The finally balances it with exactly one EndConnection on every path, a
      // failed schema read too.
      try
      {
        var schemaInfo = GetSyncSchemaInfo();
        // A 2.0 schema or an unprovisioned database skips the query and reports false.
        if (schemaInfo.IsProvisioned && !schemaInfo.Equals(new DbSyncSchemaInfo(2, 0, "")))
        {
          // A missing scope config table means no config can be marked 'P', so the scoped check
          // returns false without querying.
          if (checkForAScope && !TableExists(GetFullName(SyncObjectType.ScopeConfigTable)))
          {
            return false;
          }
          using (var checkProvisionCmd = DbConnection.CreateCommand())
          {
            checkProvisionCmd.CommandText = checkForAScope ? GetIsProvisioningCommandText(scopeName) : GetIsProvisioningCommandText();
            // Convert.ToInt32 accepts whatever numeric type the provider returns for COUNT(*),
            // such as a long or decimal.
            return Convert.ToInt32(checkProvisionCmd.ExecuteScalar()) > 0;
          }
        }
        return false;
      }
      finally
      {
        EndConnection();
      }
    }

    private string GetIsProvisioningCommandText()
    {
      return string.Format("IF SELECT COUNT(*) FROM {0} WHERE scope_status = 'P' ", GetFullName(SyncObjectType.ScopeConfigTable));
    }

    private string GetIsProvisioningCommandText(string scopeName)
    {
      // Joins each scope info row to its config row through scope_config_id and counts those for
      // the escaped scope name still marked 'P'.
      return string.Format("SELECT COUNT(*) FROM {0} sc JOIN {1} si ON sc.config_id = si.scope_config_id WHERE si.scope_name = {2} AND sc.scope_status = 'P'",
        GetFullName(SyncObjectType.ScopeConfigTable), GetFullName(SyncObjectType.ScopeInfoTable), EscapeString(scopeName));
    }

    #endregion

    #region Protected Methods

    public void BeginConnection()
    {
      // The connection is opened before the counter rises, so a failed Open leaves the counter
      // unchanged.
      OpenConnection();
      connectionCounter++;
    }

    public void EndConnection()
    {
      // Must be paired with one BeginConnection; an unmatched call drives the counter below zero,
      // and CloseConnection then leaves the connection open.
      connectionCounter--;
      if (connectionCounter == 0)
        CloseConnection();
    }

    /// <summary>
    /// Only a closed connection is opened, so calling this while already open, or inside a
    /// Begin/End pair, is harmless. A connection that was already open is the caller's.
    /// </summary>
    private void OpenConnection()
    {
      if (DbConnection.State == ConnectionState.Closed)
      {
        DbConnection.Open();
        connectionOpened = true;
      }
    }

    /// <summary>
    /// Closes only a connection that OpenConnection opened, and only when no Begin/End pair is
    /// outstanding. This lets the single-shot helpers below run inside a BeginConnection block,
    /// or on a connection the caller opened, without closing it under the caller.
    /// </summary>
    private void CloseConnection()
    {
      if (connectionCounter == 0 && connectionOpened)
      {
        DbConnection.Close();
        connectionOpened = false;
      }
    }

    /// <summary>
    /// Allows the execution of the TSL against a database
    /// </summary>
    /// <param name="commandText">Command text</param>
    public void ExecuteCommand(string commandText)
    {
      #region Code
      // If we are recording the script, why send it?
      if (IsScriptRecording)
      {
        // The statement and separator are appended and nothing is sent; the connection is not
        // touched while recording.
        scriptBuilder.Append(commandText);
        scriptBuilder.Append(ScriptSeparator);
        return;
      }

      OpenConnection();
      try
      {
        var dbCmd = DbConnection.CreateCommand();
        dbCmd.CommandTimeout = CommandTimeout;
        dbCmd.CommandText = commandText;
        dbCmd.ExecuteNonQuery();
      }
      finally
      {
        CloseConnection();
      }
      #endregion
    }

    public void ExecuteCommandWithParams(string commandText, DbParameter[] parameters)
    {
      #region Code

      // Unlike ExecuteCommand this has no recording branch, so it executes even while a script is
      // being recorded.
      OpenConnection();
      try
      {
        var dbCmd = DbConnection.CreateCommand();
        dbCmd.CommandTimeout = CommandTimeout;
        dbCmd.CommandText = commandText;
        // The parameters are added as given, so each must be a parameter object of the
        // connection's provider.
        dbCmd.Parameters.AddRange(parameters);
        dbCmd.ExecuteNonQuery();
      }
      finally
      {
        CloseConnection();
      }
      #endregion
    }

    /// <summary>
    /// Begin script recording
    /// </summary>
    public void BeginScriptRecording()
    {
      #region Code
      IsScriptRecording = true;
      // Starting a recording discards any earlier script.
      scriptBuilder.Clear();
      #endregion
    }

    /// <summary>
    /// End script recording
    /// </summary>
    public void EndScriptRecording()
    {
      #region Code
      // The buffer is kept, so Script still returns the recorded statements after recording ends.
      IsScriptRecording = false;
      #endregion
    }

    public IEnumerable<DbSyncColumnDescription> GetTrackingTableColumns(string trackingTableName)
    {
      var trackingColumns = new List<DbSyncColumnDescription>();
      // The thirteen bookkeeping columns of a tracking table; whatever else the table holds is
      // returned.
      List<string> syncColumns =
        new List<string> { "create_scope_local_id",
            "last_change_datetime",
            "local_create_peer_key",
            "local_create_peer_timestamp",
            "local_update_peer_key",
            "local_update_peer_timestamp",
            "restore_timestamp",
            "scope_create_peer_key",
            "scope_create_peer_timestamp",
            "scope_update_peer_key",
            "scope_update_peer_timestamp",
            "sync_row_is_tombstone",
            "update_scope_local_id"};

      foreach (var column in GetTableColumns(trackingTableName))
      {
        // Matching ignores case, so a column named SYNC_ROW_IS_TOMBSTONE is excluded too.
        if (!syncColumns.Contains(column.UnquotedName, StringComparer.InvariantCultureIgnoreCase))
          trackingColumns.Add(column);
      }

      return trackingColumns;
    }

    /// <summary>
    /// Gets the table columns.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns></returns>
    public List<DbSyncColumnDescription> GetTableColumns(string name)
    {
      var columns = new List<DbSyncColumnDescription>();
      // Key names are read once before the column loop and matched by name for each column.
      var pkColl = GetPrimaryKeys(name);

      foreach (DataRow colDesc in GetSchemaColumns(name).Rows)
      {
        var c = new DbSyncColumnDescription();
        FillColumn(c, colDesc, name);
        // StringComparator is case-sensitive by default, so key "Id" does not mark column "id"
        // unless a dialect overrides it.
        c.IsPrimaryKey = pkColl.Contains(c.UnquotedName, StringComparator());
        columns.Add(c);
      }

      return columns;
    }

    protected virtual DataTable GetSchemaColumns(string name)
    {
      OpenConnection();
      try
      {
        // Restrictions come from GetTableColumnsConstraints, by default [schema, object] from
        // ParseObjectName.
        return DbConnection.GetSchema("Columns", GetTableColumnsConstraints(name));
      }
      finally
      {
        CloseConnection();
      }
    }

    protected virtual List<string> GetPrimaryKeys(string tableName)
    {
      BeginConnection();
      try
      {
        var pkList = new List<string>();
        // The base GetPrimaryKeysConstraints passes no restrictions, so the key list is narrowed
        // to the table only where a dialect overrides it.
        var pkSchema = DbConnection.GetSchema(GetPrimaryKeyCollectionName(), GetPrimaryKeysConstraints(tableName));
        foreach (DataRow constraint in pkSchema.Rows)
        {
          pkList.Add(constraint[KeyColumnName].ToString());
        }

        return pkList;
      }
      finally
      {
        EndConnection();
      }
    }

    protected virtual void FillColumn(DbSyncColumnDescription column, DataRow columnDesc, string tableName)
    {
      column.UnquotedName = GetColumnName(columnDesc);

      string type;
      int length;
      int precision;
      int scale;
      bool nullable;
      GetDataType(columnDesc, out type, out length, out precision, out scale, out nullable);

      column.Type = type;
      // Size is stored as an invariant-culture string; a column with no character length gets "0".
      column.Size = length.ToString(CultureInfo.InvariantCulture);
      column.Precision = precision;
      column.Scale = scale;
      column.IsNullable = nullable;
    }

    protected virtual string GetColumnName(DataRow columnDesc)
    {
      // Reads the column name from the provider's "Name" field; a dialect whose Columns collection
      // uses another field overrides this.
      return (string)columnDesc["Name"];
    }

    protected virtual void GetDataType(DataRow columnDesc, out string type, out int length, out int precision, out int scale, out bool nullable)
    {
      type = (string)columnDesc["TypeName"];
      // A DBNull length, precision or scale becomes 0; non-null values are cast directly, so the
      // provider must box them as Int32 or the cast throws InvalidCastException.
      length = columnDesc.IsNull("CharacterMaximumLength") ? 0 : (int)columnDesc["CharacterMaximumLength"];
      precision = columnDesc.IsNull("NumericPrecision") ? 0 : (int)columnDesc["NumericPrecision"];
      scale = columnDesc.IsNull("NumericScale") ? 0 : (int)columnDesc["NumericScale"];
      // The "nullable" field must hold a boolean; a null or other type makes the cast throw.
      nullable = (bool)columnDesc["nullable"];
    }

    /// <summary>
    /// Tables the exists.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns></returns>
    public virtual bool TableExists(string name)
    {
      #region Code
      OpenConnection();
      try
      {
        // Any row returned for the restriction counts as existing; restrictions come from
        // GetTableConstraints, by default [schema, object] of the given name.
        var s = DbConnection.GetSchema("Tables", GetTableConstraints(name));
        return s.Rows.Count > 0 ? true : false;
      }
      finally
      {
        CloseConnection();
      }
      #endregion
    }

    public virtual bool TriggerExists(string name)
    {
      #region Code
      OpenConnection();
      try
      {
        var s = DbConnection.GetSchema("Triggers", GetTriggerConstraints(name));
        return s.Rows.Count > 0 ? true : false;
      }
      finally
      {
        CloseConnection();
      }
      #endregion
    }

    public virtual bool ProcedureExists(string name)
    {
      #region Code
      OpenConnection();
      try
      {
        // The collection name is virtual because providers name their procedure collection
        // differently.
        var s = DbConnection.GetSchema(GetProceduresSchemaCollectionName(), GetProcedureConstraints(name));
        return s.Rows.Count > 0 ? true : false;
      }
      finally
      {
        CloseConnection();
      }
      #endregion
    }

    public virtual bool FunctionExists(string name)
    {
      OpenConnection();
      try
      {
        // The base looks in a lowercase "functions" collection; a dialect with another name
        // overrides GetFunctionCollectionName.
        var s = DbConnection.GetSchema(GetFunctionCollectionName(), GetFunctionConstraints(name));
        return s.Rows.Count > 0 ? true : false;
      }
      finally
      {
        CloseConnection();
      }
    }

    public virtual bool SequenceExists(string name)
    {
      #region Code
      // Uses the counting pair instead of OpenConnection; the outcome is the same, closing only
      // when the count returns to zero and this object opened the connection.
      BeginConnection();
      try
      {
        var s = DbConnection.GetSchema(GetSequenceSchemaCollectionName(), GetSequenceConstraints(name));
        return s.Rows.Count > 0 ? true : false;
      }
      finally
      {
        EndConnection();
      }
      #endregion
    }

    /// <summary>
    /// Each restriction hook defaults to GetObjectConstraints, so a dialect can override only the
    /// collections whose restriction layout differs.
    /// </summary>
    protected virtual string[] GetTableConstraints(string name)
    {
      return GetObjectConstraints(name);
    }

    protected virtual string[] GetFunctionConstraints(string name)
    {
      return GetObjectConstraints(name);
    }

    protected virtual string[] GetTableColumnsConstraints(string name)
    {
      return GetObjectConstraints(name);
    }

    protected virtual string[] GetTriggerConstraints(string name)
    {
      return GetObjectConstraints(name);
    }

    protected virtual string GetProceduresSchemaCollectionName()
    {
      return "Procedures";
    }

    protected virtual string[] GetProcedureConstraints(string name)
    {
      return GetObjectConstraints(name);
    }

    protected virtual string[] GetSequenceConstraints(string name)
    {
      return GetObjectConstraints(name);
    }

    protected virtual string[] GetPrimaryKeysConstraints(string tableName)
    {
      // An empty restriction array makes GetSchema return the whole collection.
      return new string[] { };
    }

    protected virtual string[] GetObjectConstraints(string name)
    {
      string schema, objectName;
      ParseObjectName(name, out schema, out objectName);
      // "dbo.orders" gives ["dbo", "orders"]; "orders" gives [null, "orders"], and a null
      // restriction does not filter on schema.
      return new string[] { schema, objectName };
    }

    protected virtual string GetSequenceSchemaCollectionName()
    {
      return "Sequences";
    }

    protected virtual string GetPrimaryKeyCollectionName()
    {
      return "PrimaryKeys";
    }

    protected virtual string GetFunctionCollectionName()
    {
      return "functions";
    }

    /// <summary>
    /// Determines whether a scope exists.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <returns></returns>
    public virtual bool ScopeExists(string name)
    {
      #region Code
      OpenConnection();
      try
      {
        var sqlCommand = DbConnection.CreateCommand();
        // The scope name is embedded as an escaped literal in a COUNT query on the scope info
        // table.
        sqlCommand.CommandText = string.Format("select count(*) from {0} where scope_name = {1}", GetFullName(SyncObjectType.ScopeInfoTable), EscapeString(name));
        try
        {
          // Any query failure, such as a missing scope info table, is reported as false; a failure
          // in OpenConnection is outside this try and still throws.
          long result = Convert.ToInt64(sqlCommand.ExecuteScalar());
          return result > 0;
        }
        catch (Exception)
        {
          return false;
        }
      }
      finally
      {
        CloseConnection();
      }
      #endregion
    }

    public virtual bool TemplateExists(string name)
    {
      #region Code
      OpenConnection();
      try
      {
        var sqlCommand = DbConnection.CreateCommand();
        // Same pattern as ScopeExists, against the templates table: a query error is reported as
        // false.
        sqlCommand.CommandText = string.Format("select count(*) from {0} where template_name = {1}", GetFullName(SyncObjectType.ScopeTemplatesTable), EscapeString(name));
        try
        {
          long result = Convert.ToInt64(sqlCommand.ExecuteScalar());
          return result > 0;
        }
        catch (Exception)
        {
          return false;
        }
      }
      finally
      {
        CloseConnection();
      }
      #endregion
    }

    /// <summary>
    /// Reads the names of the scopes that use the configuration
    /// </summary>
    /// <param name="configId"></param>
    /// <returns></returns>
    public virtual List<string> ReadTemplateScopes(Guid configId)
    {
      #region Code
      var result = new List<string>();
      OpenConnection();
      try
      {
        var command = DbConnection.CreateCommand();
        command.CommandText = GenerateSelectTemplateScopes(configId);
        // The first column must be a non-null string, since GetString is used for every row; no
        // rows give an empty list.
        var reader = command.ExecuteReader();
        try
        {
          while (reader.Read())
          {
            result.Add(reader.GetString(0));
          }
        }
        finally
        {
          // The reader is closed in its own finally so it is released before the outer finally
          // closes the connection.
          reader.Close();
        }
        return result;
      }
      finally
      {
        CloseConnection();
      }
      #endregion
    }

    /// <summary>
    /// Read the configuration data from the database
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public virtual SyncProviderScopeConfiguration ReadScopeConfiguration(string name)
    {
      #region Code
      OpenConnection();
      try
      {
        using (var command = DbConnection.CreateCommand())
        {
          // The outer join keeps a scope that has no parameters row; parameter_data is then DBNull
          // and the stored configuration is used unchanged.
          command.CommandText = string.Format(
            "SELECT sc.config_id, sc.config_data, sp.parameter_data " +
            "FROM {0} sc " +
            "JOIN {1} si ON si.scope_config_id = sc.config_id " +
            "LEFT OUTER JOIN {2} sp ON sp.sync_scope_name = si.scope_name " +
            "WHERE si.scope_name = {3}",
            GetFullName(SyncObjectType.ScopeConfigTable),
            GetFullName(SyncObjectType.ScopeInfoTable),
            GetFullName(SyncObjectType.ScopeParametersTable),
            EscapeString(name));

          var reader = command.ExecuteReader();
          try
          {
            // we read one record
            if (!reader.Read())
              throw new InvalidOperationException(string.Format("The scope with the name '{0}' doesn't exist.", name));

            // Only the first row is used; config_data holds the serialized configuration.
            var result = SyncUtils.DeserializeObject<SyncProviderScopeConfiguration>(reader.GetString(1));
            if (!reader.IsDBNull(2))
            {
              var scopeParameters = SyncUtils.DeserializeObject<SyncProviderScopeParameters>(reader.GetString(2));
              // Each stored adapter entry has its filter values copied onto the first adapter
              // configuration, matched by parameter name, and every stored name is expected to
              // match one parameter there.
              foreach (var adapterParameters in scopeParameters.AdapterParameters)
              {
                // retrieve only on adapter configuration
                var adapterConfiguration = result.AdapterConfigurations[0];
                foreach (var scopeParameter in adapterParameters.FilterParameters)
                {
                  adapterConfiguration.FilterParameters.Where(p => p.ParameterName == scopeParameter.ParameterName).FirstOrDefault().Value = scopeParameter.Value;
                }
              }
            }
            // The configuration id comes from the config_id column, not from the deserialized
            // data.
            result.ConfigurationId = reader.GetGuid(0);
            return result;
          }
          finally
          {
            reader.Close();
          }
        }
      }
      finally
      {
        CloseConnection();
      }
      #endregion
    }

    public virtual SyncProviderScopeConfiguration ReadScopeConfigurationForTemplate(string name)
    {
      OpenConnection();
      try
      {
        using (var command = DbConnection.CreateCommand())
        {
          // Resolves the template to its config through template_config_id; no parameter values
          // are merged, unlike ReadScopeConfiguration.
          command.CommandText = string.Format(
            "SELECT sc.config_data, sc.config_id " +
            "FROM {0} sc " +
            "JOIN {1} st ON st.template_config_id = sc.config_id " +
            "WHERE st.template_name = {2}",
            GetFullName(SyncObjectType.ScopeConfigTable),
            GetFullName(SyncObjectType.ScopeTemplatesTable),
            EscapeString(name));

          var reader = command.ExecuteReader();
          try
          {
            // we read one record
            if (!reader.Read())
              throw new InvalidOperationException(string.Format("The template with the name '{0}' doesn't exist.", name));

            // Column order differs from ReadScopeConfiguration: data is at 0 and id at 1.
            var result = SyncUtils.DeserializeObject<SyncProviderScopeConfiguration>(reader.GetString(0));
            result.ConfigurationId = reader.GetGuid(1);

            return result;
          }
          finally
          {
            reader.Close();
          }
        }
      }
      finally
      {
        CloseConnection();
      }
    }

    /// <summary>
    /// Reads all configurations.
    /// </summary>
    /// <returns></returns>
    public virtual List<SyncProviderScopeConfiguration> ReadAllConfigurations()
    {
      #region Code
      var result = new List<SyncProviderScopeConfiguration>();

      OpenConnection();
      try
      {
        using (var command = DbConnection.CreateCommand())
        {
          // Reads every row of the config table, those used by templates included; an empty table
          // gives an empty list.
          command.CommandText = string.Format(
            "SELECT sc.config_data, sc.config_id " +
            "FROM {0} sc",
            GetFullName(SyncObjectType.ScopeConfigTable));

          using (var reader = command.ExecuteReader())
          {
            while (reader.Read())
            {
              var config = SyncUtils.DeserializeObject<SyncProviderScopeConfiguration>(reader.GetString(0));
              config.ConfigurationId = reader.GetGuid(1);
              result.Add(config);
            }
            reader.Close();

            return result;
          }
        }
      }
      finally
      {
        CloseConnection();
      }
      #endregion
    }

    public void CreateObject(SyncObjectType objectType)
    {
      #region Code
      // Store-object overload: the name comes from GetFullName and the template parameters are an
      // object with no members.
      CreateObject(objectType, GetFullName(objectType), new object());
      #endregion
    }

    public virtual void CreateObject(SyncObjectType objectType, string objectName, object parameters)
    {

      #region Code
      // The existence check makes creation repeatable: an object already present is left untouched
      // and no SQL is sent.
      if (!ObjectExists(objectType, objectName))
      {
        ExecuteCommand(GenerateTemplate(objectType, objectName,
          parameters));

        // The version row is written only right after the schema info table itself is created, so
        // re-running provisioning adds no second row. The numbers are written as quoted strings,
        // such as '2' and '1'.
        if (objectType == SyncObjectType.SchemaInfoTable)
        {
          ExecuteCommand(string.Format("INSERT INTO {0} (schema_major_version, schema_minor_version, schema_extended_info )" +
            " VALUES ('{1}','{2}','{3}')",
              objectName, currentVersion.MajorVersion, currentVersion.MinorVersion, currentVersion.ExtendedInfo));
        }
      }
      #endregion
    }

    public virtual void DropObject(SyncObjectType objectType)
    {
      #region Code
      // Only the fixed store objects listed below are dropped; any other type that exists falls
      // through to the default and is left in place.
      if (ObjectExists(objectType, GetFullName(objectType)))
      {
        switch (objectType)
        {
          case SyncObjectType.ScopeInfoTable:
          case SyncObjectType.SchemaInfoTable:
          case SyncObjectType.ScopeConfigTable:
          case SyncObjectType.ScopeParametersTable:
          case SyncObjectType.ScopeTemplatesTable:
          case SyncObjectType.RowVersionTable:
          case SyncObjectType.SequencesTable:
            DropTable(GetFullName(objectType));
            break;
          case SyncObjectType.GetNewTimestampProcedure:
          case SyncObjectType.UpdateScopeInfoProcedure:
            DropProcedure(GetFullName(objectType));
            break;
          case SyncObjectType.TimestampSequence:
            DropSequence(GetFullName(objectType));
            break;
          case SyncObjectType.GetNewTimestampFunction:
            DropFunction(GetFullName(objectType));
            break;
          default:
            break;
        }
      }
      #endregion
    }

    public virtual void DropTable(string tableName)
    {
      #region Code
      ExecuteCommand(string.Format("DROP TABLE {0}", tableName));
      #endregion
    }

    public virtual void DropTrigger(string tableName, string triggerName)
    {
      #region Code
      // The base ignores tableName; it is passed for dialects whose DROP TRIGGER needs the table.
      ExecuteCommand(string.Format("DROP TRIGGER {0}", triggerName));
      #endregion
    }

    public virtual void DropProcedure(string procedureName)
    {
      #region Code
      ExecuteCommand(string.Format("DROP PROCEDURE {0}", procedureName));
      #endregion
    }

    public virtual void DropFunction(string functionName)
    {
      // The base drops functions with DROP PROCEDURE; a dialect with a separate statement
      // overrides this.
      DropProcedure(functionName);
    }

    public virtual void DropSequence(string sequenceName)
    {
      #region Code
      ExecuteCommand(string.Format("DROP SEQUENCE {0}", sequenceName));
      #endregion
    }

    public virtual void CreateStoreObjects()
    {
      #region Code
      // The tables are created before the procedures; SchemaInfoTable also gets its version row
      // here. The sequence, sequences table and timestamp function are not part of this base set.
      CreateObject(SyncObjectType.ScopeInfoTable);
      CreateObject(SyncObjectType.SchemaInfoTable);
      CreateObject(SyncObjectType.ScopeConfigTable);
      CreateObject(SyncObjectType.ScopeParametersTable);
      CreateObject(SyncObjectType.ScopeTemplatesTable);
      CreateObject(SyncObjectType.UpdateScopeInfoProcedure);
      CreateObject(SyncObjectType.GetNewTimestampProcedure);
      #endregion
    }

    public virtual void DropStoreObjects()
    {
      #region Code
      // Drops the same seven objects CreateStoreObjects creates; each is skipped if it does not
      // exist.
      DropObject(SyncObjectType.ScopeInfoTable);
      DropObject(SyncObjectType.SchemaInfoTable);
      DropObject(SyncObjectType.ScopeConfigTable);
      DropObject(SyncObjectType.ScopeParametersTable);
      DropObject(SyncObjectType.ScopeTemplatesTable);
      DropObject(SyncObjectType.UpdateScopeInfoProcedure);
      DropObject(SyncObjectType.GetNewTimestampProcedure);
      #endregion
    }

    /// <summary>
    /// Hook for a dialect to drop objects of its own; the base does nothing.
    /// </summary>
    public virtual void DropSpecificObjects()
    {
    }

    public virtual void AddScopeEntry(Guid scopeId, string scopeName, Guid configId, string userComment)
    {
      #region Code
      // Ids go in as hex literals and text as escaped literals; scope_timestamp receives whatever
      // SQL LocalCreatePeerTimestamp returns, inserted verbatim.
      ExecuteCommand(string.Format("INSERT INTO {4} (scope_id, scope_name, scope_config_id, scope_user_comment, scope_timestamp) VALUES({0}, {1}, {2}, {3}, {5})",
        EscapeGuid(scopeId), EscapeString(scopeName), EscapeGuid(configId), EscapeString(userComment), GetFullName(SyncObjectType.ScopeInfoTable), LocalCreatePeerTimestamp));
      #endregion
    }

    public virtual void AddScopeConfigEntry(Guid configId, string data)
    {
      #region Code
      // New configs start with status 'P', which IsScopeProvisioning counts until
      // UpdateScopeStatus changes it.
      ExecuteCommand(string.Format("INSERT INTO {2} (config_id, config_data, scope_status) VALUES({0}, {1}, 'P')",
        EscapeGuid(configId), EscapeString(data), GetFullName(SyncObjectType.ScopeConfigTable)));
      #endregion
    }

    public void AddScopeParametersEntry(string scopeName, string data)
    {
      #region Code
      ExecuteCommand(string.Format("INSERT INTO {2} (sync_scope_name, parameter_data) VALUES({0}, {1})",
       EscapeString(scopeName), EscapeString(data), GetFullName(SyncObjectType.ScopeParametersTable)));
      #endregion
    }

    public void AddScopeTemplateEntry(string templateName, Guid configId, string userComment)
    {
      #region Code
      ExecuteCommand(string.Format("INSERT INTO {3} (template_name, template_config_id, template_description) VALUES({0}, {1}, {2})",
        EscapeString(templateName), EscapeGuid(configId), EscapeString(userComment), GetFullName(SyncObjectType.ScopeTemplatesTable)));
      #endregion
    }

    public void DeleteScopeParametersEntry(string scopeName)
    {
      #region Code
      // Removes every parameters row for the scope name, so a scope with no row is not an error.
      ExecuteCommand(string.Format("DELETE FROM {1} WHERE sync_scope_name={0}",
        EscapeString(scopeName), GetFullName(SyncObjectType.ScopeParametersTable)));
      #endregion
    }
    public void DeleteScopeEntry(string scopeName)
    {
      #region Code
      ExecuteCommand(string.Format("DELETE FROM {1} WHERE scope_name={0}",
        EscapeString(scopeName), GetFullName(SyncObjectType.ScopeInfoTable)));
      #endregion
    }

    public void DeleteScopeConfigEntry(Guid configId)
    {
      #region Code
      // Deleting the config does not touch scope info rows that still reference it through
      // scope_config_id.
      ExecuteCommand(string.Format("DELETE FROM {1} WHERE config_id={0}",
        EscapeGuid(configId), GetFullName(SyncObjectType.ScopeConfigTable)));
      #endregion
    }

    public void DeleteScopeTemplateEntry(string templateName)
    {
      #region Code
      ExecuteCommand(string.Format("DELETE FROM {1} WHERE template_name={0}",
        EscapeString(templateName), GetFullName(SyncObjectType.ScopeTemplatesTable)));
      #endregion
    }

    public virtual void AddNewFilterColumn(string trackingTable, IEnumerable<DbSyncColumnDescription> newFilterColumns)
    {
      #region Code

      // Builds one ALTER TABLE with comma-separated ADD COLUMN clauses: columns a and b give
      // "ALTER TABLE trk  ADD COLUMN a int, ADD COLUMN b text".
      sb.Clear();
      sb.Append(string.Format("ALTER TABLE {0} ", trackingTable));

      // The count is taken up front so the comma is written after every column except the last;
      // the sequence is enumerated twice, once for Count and once for the loop.
      int numColumns = newFilterColumns.Count();
      foreach (var fc in newFilterColumns)
      {
        sb.Append(string.Format(" ADD COLUMN {0}", GetColumnDefinition(fc)));
        numColumns--;
        if (numColumns > 0)
          sb.Append(",");
      }
      ExecuteCommand(sb.ToString());
      #endregion
    }

    public virtual void PopulateTrackingTable(string tableName, string trackingTableName, IEnumerable<DbSyncColumnDescription> primaryKey, IEnumerable<DbSyncColumnDescription> filterColumns)
    {
      #region Code
      // Inserts one tracking row for each base row that has none yet: the left join on the key
      // plus "t.key IS NULL" keeps only untracked rows, so re-running adds nothing twice.
      var columnsSb = new StringBuilder();
      var selectColumnsSb = new StringBuilder();
      var onColumnsSb = new StringBuilder();
      var whereColumnsSb = new StringBuilder();

      bool isFirst = true;

      // Key columns feed all four lists: column names, m.-qualified selects, the join condition
      // and the IS NULL test.
      foreach (var pkColumn in primaryKey)
      {
        if (!isFirst)
        {
          columnsSb.Append(", ");
          selectColumnsSb.Append(", ");
          onColumnsSb.Append(" AND ");
          whereColumnsSb.Append(" AND ");
        }

        columnsSb.Append(GetColumnName(pkColumn));
        selectColumnsSb.Append(string.Format("m.{0}", GetColumnName(pkColumn)));
        whereColumnsSb.Append(string.Format("t.{0} IS NULL", GetColumnName(pkColumn)));
        onColumnsSb.Append(string.Format("m.{0} = t.{0}", GetColumnName(pkColumn)));

        isFirst = false;
      }

      foreach (var column in filterColumns)
      {
        // A filter column that is also a key column, as TrackingTableColumnComparer judges, is
        // skipped so it is not inserted twice.
        if (!primaryKey.Contains(column, new TrackingTableColumnComparer()))
        {
          if (!isFirst)
          {
            columnsSb.Append(", ");
            selectColumnsSb.Append(", ");
          }
          columnsSb.Append(GetColumnName(column));
          selectColumnsSb.Append(string.Format("m.{0}", GetColumnName(column)));

          isFirst = false;
        }
      }

      // Eight bookkeeping columns are matched by position with the eight values on the next line.
      columnsSb.Append(", create_scope_local_id, local_create_peer_key, local_create_peer_timestamp, update_scope_local_id, local_update_peer_key, restore_timestamp, sync_row_is_tombstone, local_update_peer_timestamp");
      // New rows start as live (tombstone 0) with zero peer keys, null scope and restore ids, and
      // both timestamps from LocalCreatePeerTimestamp. With key id and filter region the select
      // reads "m.id, m.region, null, 0, ts, NULL, 0, NULL, 0, ts".
      selectColumnsSb.Append(", null, 0, " + LocalCreatePeerTimestamp + ", NULL, 0, NULL, 0, " + LocalCreatePeerTimestamp);

      ExecuteCommand(string.Format(
            "INSERT INTO {0} ({2})\r\n" +
            "SELECT {3}\r\n" +
            "FROM {1} m\r\n" +
            "LEFT OUTER JOIN {0} t ON {4}\r\n" +
            "WHERE {5}",
      trackingTableName, tableName, columnsSb, selectColumnsSb, onColumnsSb, whereColumnsSb));
      #endregion
    }

    /// <summary>
    /// An SQL expression inserted verbatim into AddScopeEntry and PopulateTrackingTable; the base
    /// supplies an empty string.
    /// </summary>
    protected virtual string LocalCreatePeerTimestamp { get { return ""; } }

    /// <summary>
    /// Returns the statement instead of executing it. With key id and filter region it gives
    /// "UPDATE trk t SET region = m.region FROM tbl m WHERE m.id = t.id".
    /// </summary>
    public virtual string PopulateTrackingTableNewFilterColumns(string tableName, string trackingTableName, IEnumerable<DbSyncColumnDescription> primaryKey, IEnumerable<DbSyncColumnDescription> filterColumns)
    {
      #region Code

      var columnsSb = new StringBuilder();
      var onColumnsSb = new StringBuilder();

      bool isFirst = true;

      foreach (var pkColumn in primaryKey)
      {
        if (!isFirst)
        {
          onColumnsSb.Append(" AND ");
        }
        onColumnsSb.Append(string.Format("m.{0} = t.{0}", GetColumnName(pkColumn)));

        isFirst = false;
      }

      // The flag is reset so the SET list starts without a leading comma after the key loop.
      isFirst = true;

      foreach (var column in filterColumns)
      {
        if (!primaryKey.Contains(column, new TrackingTableColumnComparer()))
        {
          if (!isFirst)
          {
            columnsSb.Append(", ");
          }
          columnsSb.Append(string.Format("{0} = m.{0}", GetColumnName(column)));

          isFirst = false;
        }
      }

      return string.Format(
            "UPDATE {0} t\r\n" +
            "SET {2} \r\n" +
            "FROM {1} m\r\n" +
            "WHERE {3}",
      trackingTableName, tableName, columnsSb, onColumnsSb);
      #endregion
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// The scopes that share a configuration are found through scope_config_id, the same key
    /// ReadScopeConfiguration joins on.
    /// </summary>
    public string GenerateSelectTemplateScopes(Guid configId)
    {
      #region Code
      return string.Format("SELECT scope_name FROM {1} WHERE scope_config_id = {0}",
        EscapeGuid(configId), GetFullName(SyncObjectType.ScopeInfoTable));
      #endregion
    }

    public string GenerateUpdateScopeStatus(Guid configId, char status)
    {
      #region Code
      return "UPDATE ";
      #endregion
    }

    public string GenerateSelectScopeConfiguration(string scopeName)
    {
      #region Code
      return "";
      #endregion
    }

    protected string GenerateTemplate(SyncObjectType objectType, string objectName, object parameters)
    {
      #region Code
      // The enum member name is the template name, so ScopeInfoTable loads the ScopeInfoTable.tmpl
      // resource.
      var templateName = Enum.GetName(typeof(SyncObjectType), objectType);
      return GenerateTemplate(templateName, objectName, parameters);
      #endregion
    }

    protected virtual string GenerateTemplate(string templateName, string objectName, object parameters)
    {
      // The Name placeholder is filled before the parameters object is injected.
      return GetTemplate(templateName).InjectSingleValue("Name", objectName).Inject(parameters);
    }

    protected string GetTemplate(string templateName)
    {
      Assembly assembly = this.GetType().Assembly;
      // The resource is looked up in the assembly of the runtime type as "<assembly
      // name>.Templates.<template>.tmpl", so a dialect in another assembly supplies its own
      // templates.
      String templateFileName = String.Format("{0}.Templates.{1}.tmpl", assembly.GetName().Name, templateName);
      using (Stream stream = assembly.GetManifestResourceStream(templateFileName))
      {
        try
        {
          // A missing resource yields a null stream, and StreamReader then throws
          // ArgumentNullException, which is caught below and rethrown with the resource name that
          // was tried.
          using (StreamReader reader = new StreamReader(stream))
          {
            return reader.ReadToEnd();
          }
        }
        catch (Exception e)
        {
          throw new Exception("Error retrieving from Resources. Tried '" + templateFileName + "'\r\n" + e.ToString());
        }
      }
    }

    public virtual TableTemplateParameters CreateTableTemplateParameters(string tableName, string trackingTableName, string trackingTableNameShort,
                                              IEnumerable<DbSyncColumnDescription> columns,
                                              IEnumerable<DbSyncColumnDescription> filterColumns, IEnumerable<DbParameter> filterParameters,
                                              string filterClause)
    {
      #region Code
      string tableAlias = "m";
      string trackingTableAlias = "t";
      // The key columns are taken from IsPrimaryKey as set by GetTableColumns; the query is
      // deferred and re-evaluated at each use.
      var pkColumns = columns.Where(c => c.IsPrimaryKey);

      var tableTemplateParameters = new TableTemplateParameters();

      tableTemplateParameters.SequenceTimestamp = GetSequenceTimestampName();
      tableTemplateParameters.SequencesTableName = GetFullName(SyncObjectType.SequencesTable);

      tableTemplateParameters.GetNewTimestamp = string.Format("{0}()", GetFullName(SyncObjectType.GetNewTimestampFunction));
      tableTemplateParameters.ScopeInfoTable = GetFullName(SyncObjectType.ScopeInfoTable);
      tableTemplateParameters.Table = tableName;
      tableTemplateParameters.TrackingTable = trackingTableName;
      tableTemplateParameters.TrackingTableNameShort = trackingTableNameShort;
      tableTemplateParameters.TableAlias = tableAlias;
      tableTemplateParameters.TrackingTableAlias = trackingTableAlias;
      tableTemplateParameters.ColumnsDefinition = ConvertColumnsList(columns, GetColumnDefinition, ",\n  ");
      tableTemplateParameters.PrimaryKeyColumnsDefinition = ConvertColumnsList(pkColumns, GetColumnDefinition, ",\n  ");

      var filterColumnsNopk = filterColumns.Except(pkColumns, new TrackingTableColumnComparer());
      // Filter columns that are not key columns are defined as nullable through
      // GetFilterColumnDefinition; a trailing comma is added only when there is at least one, so
      // the template can follow with more columns.
      tableTemplateParameters.FilterColumnsDefinition = AddComma(ConvertColumnsList(filterColumnsNopk, GetFilterColumnDefinition, ",\n  "));
      tableTemplateParameters.PrimaryKeyColumns = ConvertColumnsList(pkColumns, GetColumnName, ",\n  ");
      tableTemplateParameters.PrimaryKeyParametersDefinition = ConvertColumnsList(pkColumns, GetParameterDefinitionFromColumn, ",\n  ");

      tableTemplateParameters.ParametersDefinition = ConvertColumnsList(columns, GetParameterDefinitionFromColumn, ",\n  ");
      // The leading ",\n  " lets the result be appended straight after another parameter list; no
      // filter parameters give an empty string.
      tableTemplateParameters.FilterParametersDefinition = (filterParameters.Count() == 0) ? string.Empty :
        String.Format(",\n  {0}", GetFilterParametersDefinition(filterParameters, ",\n  "));

      // The non-key list carries a trailing separator: columns id (key) and name give "m.name,\n
      // ", ready for more items in the template.
      tableTemplateParameters.TableNonPkColumnsList = GetColumnsList(tableAlias, columns.Where(c => !c.IsPrimaryKey), ",\n    ", true);
      tableTemplateParameters.TrackingTablePkColumnsList = GetColumnsList(trackingTableAlias, pkColumns, ",\n    ", false);

      tableTemplateParameters.TableInsertColumns = ConvertColumnsList(columns, GetColumnName, ", ");
      tableTemplateParameters.TableInsertParameters = ConvertColumnsList(columns, GetParameterNameFromColumn, ", ");

      tableTemplateParameters.InsertPrimaryKeyColumns = ConvertColumnsList(pkColumns, GetColumnName, ",\n      ");
      tableTemplateParameters.InsertPrimaryKeyParameters = ConvertColumnsList(pkColumns, GetParameterNameFromColumn, ",\n      ");

      // SET lists the non-key columns; a table with only key columns would leave it empty, so the
      // key columns are assigned instead, for example "m.id = p_id".
      tableTemplateParameters.TableUpdateColumns = GetColumnEqualParametersList(tableAlias, columns.Except(pkColumns), ", ");
      if (tableTemplateParameters.TableUpdateColumns == String.Empty)
        tableTemplateParameters.TableUpdateColumns = GetColumnEqualParametersList(tableAlias, pkColumns, ", ");
      tableTemplateParameters.TablePrimaryKeyColumnsList = GetColumnsList(tableAlias, pkColumns, ",\n    ", false);
      tableTemplateParameters.TablePrimaryKeyCondition = GetColumnEqualParametersList(tableAlias, pkColumns, " AND ");

      tableTemplateParameters.TrackingTablePrimaryKeyCondition = GetColumnEqualParametersList(trackingTableAlias, pkColumns, " AND ");
      // Same condition without alias: key id gives "id = p_id".
      tableTemplateParameters.TrackingTablePrimaryKeyConditionWithoutAlias = GetColumnEqualParametersList("", pkColumns, " AND ");

      tableTemplateParameters.JoinCondition = GetJoinCondition(tableAlias, tableTemplateParameters.TrackingTableAlias, pkColumns);
      tableTemplateParameters.FilterCondition = GetFilterCondition(filterClause, filterColumns, trackingTableAlias);

      tableTemplateParameters.TriggerInsertCheckCondition = ConvertColumnsList(pkColumns, (column) => { return String.Format("{0} = new.{0}", GetColumnName(column)); }, " AND ");
      // Trigger columns are the key, the filter columns and the tracking table's non-bookkeeping
      // columns, deduplicated by TrackingTableColumnComparer; GetTrackingTableColumns queries the
      // database, here and on the next line.
      var triggerFields = pkColumns.Union(filterColumns).Union(GetTrackingTableColumns(trackingTableName), new TrackingTableColumnComparer());

      var triggerFilterFields = filterColumns.Union(GetTrackingTableColumns(trackingTableName), new TrackingTableColumnComparer());

      tableTemplateParameters.TriggerInsertColumnsList = ConvertColumnsList(triggerFields, GetColumnName, ",\n          ");
      tableTemplateParameters.TriggerInsertValuesList = ConvertColumnsList(triggerFields, (column) => { return String.Format("new.{0}", GetColumnName(column)); }, ",\n          ");
      // The result starts with ", " so it appends to an existing SET list, and is empty when there
      // are no such columns.
      tableTemplateParameters.TriggerFilterUpdateColumns = triggerFilterFields.Count() == 0 ? string.Empty :
        String.Format(", {0}", ConvertColumnsList(triggerFilterFields, (column) => { return String.Format("{0} = new.{0}", GetColumnName(column)); }, ",  "));
      // Delete and update triggers match the tracking row on the old key values, for example "id =
      // old.id".
      tableTemplateParameters.TriggerUpdateDeleteCondition = ConvertColumnsList(pkColumns, (column) => { return String.Format("{0} = old.{0}", GetColumnName(column)); }, " AND ");

      return tableTemplateParameters;
      #endregion
    }

    protected string GetFilterCondition(string filterClause, IEnumerable<DbSyncColumnDescription> filterColumns, string trackingTableAlias)
    {
      #region Code
      sb.Clear();

      // No filter clause gives an empty condition, so the template applies no filter.
      if (!String.IsNullOrEmpty(filterClause))
      {
        // Rows pass if they satisfy the filter or are tombstones for the current scope or no
        // scope. Clause "m.region = 'EU'", alias t and filter column region give "\n  AND
        // ((m.region = 'EU') OR (t.sync_row_is_tombstone = 1 AND (t.update_scope_local_id =
        // update_scope_local_id OR t.update_scope_local_id is NULL) AND t.region IS NULL))".
        sb.Append(String.Format("\n  AND (({0}) OR ({1}.sync_row_is_tombstone = 1 AND ({1}.update_scope_local_id = update_scope_local_id OR {1}.update_scope_local_id is NULL)", filterClause, trackingTableAlias));
        foreach (var column in filterColumns)
        {
          sb.Append(" AND ").Append(trackingTableAlias).Append(".").Append(GetColumnName(column)).Append(" IS NULL");
        }
        sb.Append("))");
      }

      return sb.ToString();
      #endregion
    }

    protected string GetFilterCondition(string filterClause, IEnumerable<string> filterColumns, IEnumerable<SyncProviderFilterParameter> parameters, string trackingTableAlias)
    {
      #region Code

      sb.Clear();
      if (!String.IsNullOrEmpty(filterClause))
      {
        // Each parameter name in the clause is replaced by its value as an escaped string literal;
        // @region with value EU becomes 'EU'.
        foreach (var parameter in parameters)
        {
          filterClause = filterClause.Replace(parameter.ParameterName, EscapeString(parameter.Value.ToString()));
        }
        sb.Append(String.Format("\n  AND (({0}) OR ({1}.sync_row_is_tombstone = 1 AND ({1}.update_scope_local_id = update_scope_local_id OR {1}.update_scope_local_id is NULL)", filterClause, trackingTableAlias));
        foreach (var column in filterColumns)
        {
          sb.Append(" AND ").Append(trackingTableAlias).Append(".").Append(column).Append(" IS NULL");
        }
        sb.Append("))");
      }

      return sb.ToString();
      #endregion
    }

    protected string GetJoinCondition(string tableAlias, string trackingTableAlias, IEnumerable<DbSyncColumnDescription> pkColumns)
    {
      #region Code
      // Key columns id and code give "m.id = t.id AND m.code = t.code"; no key columns give an
      // empty string.
      sb.Clear();

      foreach (var pk in pkColumns)
      {
        if (sb.Length > 0)
        {
          sb.Append(" AND ");
        }
        sb.Append(String.Format("{0}.{2} = {1}.{2}", tableAlias, trackingTableAlias, GetColumnName(pk)));
      }
      return sb.ToString();
      #endregion
    }

    protected string ConvertColumnsList(IEnumerable<DbSyncColumnDescription> columns, Func<DbSyncColumnDescription, string> convertFunc, string separator)
    {
      #region Code
      // The separator goes only between items, because it is written only once the buffer is
      // non-empty.
      sb.Clear();

      foreach (var column in columns)
      {
        if (sb.Length > 0)
          sb.Append(separator);
        sb.Append(convertFunc(column));
      }
      return sb.ToString();
      #endregion
    }

    protected string GetColumnEqualParametersList(string alias, IEnumerable<DbSyncColumnDescription> columns, string separator)
    {
      #region Code
      // An empty alias gives "name = p_name"; alias m gives "m.name = p_name".
      return ConvertColumnsList(columns,
        column => String.IsNullOrEmpty(alias) ? String.Format("{0} = {1}", GetColumnName(column), GetParameterNameFromColumn(column)) :
          String.Format("{0}.{1} = {2}", alias, GetColumnName(column), GetParameterNameFromColumn(column)), separator);
      #endregion
    }

    protected string AddComma(string source)
    {
      // Null or empty input is returned unchanged, so no stray comma appears.
      return (string.IsNullOrEmpty(source)) ? source : string.Format("{0},", source);
    }

    protected string GetColumnsList(string prefix, IEnumerable<DbSyncColumnDescription> columns,
      string separator, bool addedSeparatorAtEnd = false)
    {
      var result = ConvertColumnsList(columns,
        column => (!String.IsNullOrEmpty(prefix)) ? String.Format("{0}.{1}", prefix, GetColumnName(column)) : GetColumnName(column),
        separator);

      // The trailing separator is added only to a non-empty list.
      if (!String.IsNullOrEmpty(result) & addedSeparatorAtEnd)
        result += separator;

      return result;
    }

    protected virtual string GetColumnDefinition(DbSyncColumnDescription column)
    {
      return String.Format("{0} {1}", GetColumnName(column), GetColumnTypeDefinition(column));
    }

    protected virtual string GetFilterColumnDefinition(DbSyncColumnDescription column)
    {
      // IsNullable is set on the caller's column object, so the change remains after this call
      // returns.
      column.IsNullable = true;
      return GetColumnDefinition(column);
    }

    protected virtual string GetColumnTypeDefinition(string type, string precision, string scale, string length, bool nullable, string defaultValue)
    {
      return "";
    }

    protected virtual string GetColumnName(DbSyncColumnDescription column)
    {
      return column.UnquotedName;
    }

    protected virtual string GetColumnTypeDefinition(DbSyncColumnDescription column)
    {
      return column.Type;
    }

    protected virtual string GetColumnTypeParameterDefinition(DbSyncColumnDescription column)
    {
      return column.Type;
    }

    protected virtual string GetParameterNameFromColumn(DbSyncColumnDescription column)
    {
      // Parameter names are "p_" plus the lowercased column name, so OrderId becomes p_orderid.
      return string.Format("p_{0}", column.UnquotedName.ToLower());
    }

    protected virtual string GetParameterDefinitionFromColumn(DbSyncColumnDescription column)
    {
      // The type is uppercased invariantly, giving for example "p_orderid INT".
      return string.Format("{0} {1}", GetParameterNameFromColumn(column), GetColumnTypeParameterDefinition(column).ToUpperInvariant());
    }

    protected virtual string GetFilterParameterDefinition(DbParameter filterParameter)
    {
      // The type is the DbType enum name, so a string parameter gives "@region String".
      return string.Format("{0} {1}", filterParameter.ParameterName, filterParameter.DbType.ToString());
    }

    protected string GetFilterParametersDefinition(IEnumerable<DbParameter> filterParameters, string separator)
    {
      #region Code
      sb.Clear();
      foreach (var parameter in filterParameters)
      {
        if (sb.Length > 0)
          sb.Append(separator);
        sb.Append(GetFilterParameterDefinition(parameter));
      }
      return sb.ToString();
      #endregion
    }

    protected virtual string GetSequenceTimestampName()
    {
      return GetFullName(SyncObjectType.TimestampSequence);
    }

    public virtual IEqualityComparer<string> StringComparator()
    {
      // Invariant-culture, case-sensitive comparison, used to match primary-key names to columns
      // in GetTableColumns.
      return StringComparer.Create(CultureInfo.InvariantCulture, false);
    }

    protected virtual void DeriveParameters(IDbCommand command)
    {
    }

    private static void ValidateCommandTimeout(int commandTimeout)
    {
      SyncTracer.Verbose("CommandTimeout set to: {0}", commandTimeout);

      // Zero passes; in ADO.NET a zero CommandTimeout means no limit.
      if (commandTimeout < 0)
        throw new DbProvisioningException(String.Format("Invalid CommandTimeout value {0}; the value must be >=0", commandTimeout));
    }

    public string RemoveBrackets(string input)
    {
      // Any run of brackets at either end is trimmed: "[dbo]" becomes "dbo" and "[a].[b]" becomes
      // "a].[b".
      return input.Trim(new char[] { '[', ']' });
    }

    private string TruncateLongName(string objectPrefix, string tableName, string objectSuffix)
    {
      // Only per-table templates beginning with "{0}" are accepted, since the table name or the
      // hash replaces that slot.
      if (!objectSuffix.StartsWith("{0}"))
        throw new ArgumentException("objectSuffix");
      // Rejects templates whose length plus 8 already exceeds MaxNameLength.
      if (objectSuffix.Length + 8 > MaxNameLength)
        throw new ArgumentException("MaxNameLength");
      string result = String.Format(objectSuffix, tableName);
      if (!String.IsNullOrEmpty(objectPrefix))
        result = objectPrefix + result;
      // With MaxNameLength 30, prefix "pre_", table "a_very_long_table_name_for_sync" and
      // "{0}_tracking", the full name is too long. A hash of -12345 gives "_12345_tracking" (15
      // chars), which leaves 15 for the prefix (4) and the first 11 table characters, so the
      // result is "pre_a_very_long_12345_tracking" (30).
      if (result.Length > MaxNameLength)
      {
        // trim too long name
        string hashIdentificator = result.GetHashCode().ToString().Replace('-', '_');
        result = String.Format(objectSuffix, hashIdentificator);
        // The space left after the hashed suffix is shared out: the prefix is kept first and the
        // table name gets what remains.
        int trimAllowedCount = MaxNameLength - result.Length;
        string trimResult = "";
        int trimCount = 0;
        if (!String.IsNullOrEmpty(objectPrefix))
        {
          trimCount = Math.Min(objectPrefix.Length, trimAllowedCount);
          trimResult += objectPrefix.Substring(0, trimCount);
          trimAllowedCount -= trimCount;
        }
        trimCount = Math.Min(tableName.Length, trimAllowedCount);
        trimResult += tableName.Substring(0, trimCount);
        result = trimResult + result;
      }

      return result;
    }

    #endregion
  }

  #endregion
}
