/*
 * Configures and carries out provisioning for one synchronized table: its base table, tracking
 * table, change triggers and change procedures. The constructor checks the table description and
 * sets every creation option to CreateOrUseExisting, except procedures for an additional scope,
 * which start as Skip. Callers adjust options and filters, then call Apply to run Provision inside
 * a read-committed transaction, or Script to run Provision while the connection records a script,
 * whose text is returned. Provision gets object names from GetAdapterConfig and leaves each
 * create-or-skip decision to NeedCreateObject or CreateSyncObjects. Once FromTemplate is set, the
 * guarded setters throw.
 */
namespace Devart.Data.Synchronization
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Data.Common;
  using Microsoft.Synchronization.Data;
  using System.Linq;

  public abstract class SyncTableProvisioning
  {
    /// <summary>
    /// Read only when the tracking table is created during Provision; Create and
    /// CreateOrUseExisting both cause it to be filled from the base table.
    /// </summary>
    private DbSyncCreationOption populateTrackingTable;
    /// <summary>
    /// When non-empty, this name replaces the generated select-changes procedure name in
    /// GetAdapterConfig, which may also fill it with a GUID-suffixed name.
    /// </summary>
    private string selectChangesProcName;

    /// <summary>
    /// Shared with the caller: ObjectPrefix and ObjectSchema read and write the connection's
    /// defaults, so setting them here also changes them for any other user of the same connection.
    /// </summary>
    internal SyncConnection syncConnection;

    internal SyncTableProvisioning(SyncConnection connection, DbSyncTableDescription tableDescription)
    {
      if (connection == null)
      {
        throw new ArgumentNullException("connection");
      }
      if (tableDescription == null)
      {
        throw new ArgumentNullException("tableDescription");
      }

      CheckTableDescription(tableDescription);

      this.syncConnection = connection;
      this.table = tableDescription;
      this.filterParameters = new SyncSqlParameterCollection();

      // This must run before the next line, which narrows only the additional-scope procedure
      // option to Skip; in the reverse order Skip would be overwritten.
      SetAllCreationOptions(DbSyncCreationOption.CreateOrUseExisting);

      CreateProceduresForAdditionalScope = DbSyncCreationOption.Skip;

      filterColumns = new Collection<DbSyncColumnDescription>();
    }

    public string GlobalName
    {
      get { return table.GlobalName; }
    }

    public virtual string LocalName
    {
      // The connection strips its brackets from the described local name, so a bracketed name
      // comes back bare.
      get { return syncConnection.RemoveBrackets(table.LocalName); }
    }

    public string ObjectPrefix
    {
      get { return syncConnection.DefaultObjectPrefix; }
      set
      {
        // Like the other guarded setters, this throws DbProvisioningException when the
        // provisioning came from a template, leaving the value unchanged.
        EnsureTemplateIsUnchanged("ObjectPrefix");
        syncConnection.DefaultObjectPrefix = value;
      }
    }

    public string ObjectSchema
    {
      get { return syncConnection.DefaultSchema; }
      set
      {
        EnsureTemplateIsUnchanged("ObjectSchema");
        syncConnection.DefaultSchema = value;
      }
    }

    public string FilterClause
    {
      get { return filterClause; }
      set
      {
        EnsureTemplateIsUnchanged("FilterClause");
        filterClause = value;
      }
    }

    public DbSyncCreationOption CreateTable
    {
      get { return createTable; }
      set
      {
        EnsureTemplateIsUnchanged("CreateTable");
        createTable = value;
      }
    }

    public DbSyncCreationOption CreateTrackingTable
    {
      get { return createTrackingTable; }
      set
      {
        EnsureTemplateIsUnchanged("CreateTrackingTable");
        createTrackingTable = value;
      }
    }

    public DbSyncCreationOption CreateProcedures
    {
      get { return createProcedures; }
      set
      {
        EnsureTemplateIsUnchanged("CreateProcedures");
        createProcedures = value;
      }
    }

    public DbSyncCreationOption CreateProceduresForAdditionalScope
    {
      get { return createProceduresForAdditionalScope; }
      set
      {
        EnsureTemplateIsUnchanged("CreateProceduresForAdditionalScope");
        createProceduresForAdditionalScope = value;
      }
    }

    public DbSyncCreationOption CreateTriggers
    {
      get { return createTriggers; }
      set
      {
        EnsureTemplateIsUnchanged("CreateTriggers");
        createTriggers = value;
      }
    }

    public Collection<DbSyncColumnDescription> FilterColumns
    {
      get { return filterColumns; }
    }

    public SyncSqlParameterCollection FilterParameters
    {
      get { return filterParameters; }
    }

    public DbSyncCreationOption PopulateTrackingTable
    {
      get { return populateTrackingTable; }
      set
      {
        EnsureTemplateIsUnchanged("PopulateTrackingTable");
        populateTrackingTable = value;
      }
    }

    public string UnquotedGlobalName
    {
      get { return this.table.UnquotedGlobalName; }
    }

    public string UnquotedLocalName
    {
      get { return this.table.UnquotedLocalName; }
    }

    public void Apply()
    {
      // The connection is opened before BeginTransaction; the finally block ends it only after
      // Commit or Rollback has run.
      this.syncConnection.BeginConnection();

      DbTransaction transaction = this.syncConnection.DbConnection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
      try
      {
        this.Apply(transaction);
        transaction.Commit();
      }
      catch
      {
        // Any failure in provisioning or in Commit rolls back and rethrows the original exception
        // with its stack.
        transaction.Rollback();
        throw;
      }
      finally
      {
        this.syncConnection.EndConnection();
      }
    }

    public string Script()
    {
      // Script is read inside the try, so the text is captured before EndScriptRecording runs in
      // the finally block.
      syncConnection.BeginScriptRecording();
      try
      {
        this.Provision();
        return syncConnection.Script;
      }
      finally
      {
        syncConnection.EndScriptRecording();
      }
    }

    public void AddFilterColumn(string name)
    {
      // A null or empty name fails before the template check.
      if (string.IsNullOrEmpty(name))
      {
        throw new ArgumentException("name");
      }

      try
      {
        // The lookup and the template check share one catch, so each failure is logged before it
        // is rethrown.
        EnsureTemplateIsUnchanged("FilterColumn");
        IEqualityComparer<string> cmp = syncConnection.StringComparator();

        // Matches against the unquoted column names using the connection's string comparer; for
        // example, "Region" finds a column whose UnquotedName is "Region" only if that comparer
        // treats the two as equal. The description's own column object is added, and adding the
        // same name twice adds it twice.
        var column = Enumerable.FirstOrDefault<DbSyncColumnDescription>(table.Columns, c => cmp.Equals(c.UnquotedName, name));
        if (column == null) {
          throw new DbProvisioningException(string.Format("Cannot add filter column '{0}' because the table '{1}' does not contain a column that has that name. Ensure that you specify the correct values for DbSyncTableDescription.Columns and SqlSyncTableProvisioning.FilterColumns.", name, this.table.LocalName));
        }
        filterColumns.Add(column);
      }
      catch (Exception ex)
      {
        SyncTracer.Error("Caught exception: {0}", ex);
        throw;
      }
    }

    public string SelectChangesProcName
    {
      get { return selectChangesProcName; }
      set { selectChangesProcName = value; }
    }

    public override string ToString()
    {
      return table.ToString();
    }




    #region internals

    /// <summary>
    /// Once true, every guarded setter and AddFilterColumn throw DbProvisioningException.
    /// </summary>
    internal bool FromTemplate
    {
      get { return fromTemplate; }
      set { fromTemplate = value; }
    }


    /// <summary>
    /// Builds every object name for this table. The local lambda applies schema and prefix; the
    /// short tracking-table name and the trigger names pass a null schema, and TableName passes
    /// neither an object type nor schema nor prefix.
    /// </summary>
    internal SyncProviderAdapterConfiguration GetAdapterConfig() {
      Func<SyncObjectType, string> GetObjectName = (syncObjectType) => this.syncConnection.GetObjectName(syncObjectType, this.table.UnquotedLocalName, ObjectSchema, ObjectPrefix);

      var result = new SyncProviderAdapterConfiguration();

      result.TableName = this.syncConnection.GetObjectName(null, null, this.table.UnquotedLocalName);
      result.GlobalTableName = this.table.UnquotedGlobalName;
      result.TrackingTableName = GetObjectName(SyncObjectType.TrackingTable);
      result.TrackingTableNameShort = this.syncConnection.GetObjectName(SyncObjectType.TrackingTable,
        this.table.UnquotedLocalName, null, ObjectPrefix);


      foreach (DbSyncColumnDescription column in this.table.Columns)
      {
        result.Columns.Add(column);
      }

      foreach (DbParameter parameter in FilterParameters)
      {
        result.FilterParameters.Add(new SyncProviderFilterParameter(parameter));
      }
       
      result.InsertTriggerName = this.syncConnection.GetObjectName(SyncObjectType.InsertTrigger, this.table.UnquotedLocalName, null, ObjectPrefix);
      result.UpdateTriggerName = this.syncConnection.GetObjectName(SyncObjectType.UpdateTrigger, this.table.UnquotedLocalName, null, ObjectPrefix);
      result.DeleteTriggerName = this.syncConnection.GetObjectName(SyncObjectType.DeleteTrigger, this.table.UnquotedLocalName, null, ObjectPrefix);

      result.SelectChangesProcName = GetObjectName(SyncObjectType.SelectChangesProcedure);
      // Precedence: an explicitly set name wins. Otherwise, with the additional-scope option at
      // Create, NeedCreateObject returns true without checking the database, and a new name is
      // built from the local name plus a GUID whose dashes become underscores, e.g. "Orders"
      // followed by 32 hex digits in underscore-separated groups.
      if (!string.IsNullOrEmpty(this.selectChangesProcName))
      {
        result.SelectChangesProcName = this.selectChangesProcName;
      }
      else if (this.createProceduresForAdditionalScope == DbSyncCreationOption.Create &&
               NeedCreateObject(result.SelectChangesProcName, DatabaseObjectType.Procedure, this.createProceduresForAdditionalScope))
      {
        // Stored in the field, so later calls take the first branch and reuse this name instead of
        // generating another.
        selectChangesProcName = this.syncConnection.GetObjectName(SyncObjectType.SelectChangesProcedure,
          this.table.UnquotedLocalName + Guid.NewGuid().ToString().Replace('-', '_'), ObjectSchema, ObjectPrefix);

        result.SelectChangesProcName = selectChangesProcName;
      }

      result.SelectRowProcName = GetObjectName(SyncObjectType.SelectRowProcedure);
      result.InsertProcName = GetObjectName(SyncObjectType.ApplyInsertProcedure);
      result.UpdateProcName = GetObjectName(SyncObjectType.ApplyUpdateProcedure);
      result.DeleteProcName = GetObjectName(SyncObjectType.ApplyDeleteProcedure);
      result.InsertMetadataProcName = GetObjectName(SyncObjectType.InsertMetadataProcedure);
      result.UpdateMetadataProcName = GetObjectName(SyncObjectType.UpdateMetadataProcedure);
      result.DeleteMetadataProcName = GetObjectName(SyncObjectType.DeleteMetadataProcedure);

      result.FilterClause = this.FilterClause;
      // Filter columns are passed on by unquoted name only.
      foreach (DbSyncColumnDescription column in this.FilterColumns)
      {
        result.FilterColumns.Add(column.UnquotedName);
      }

      return result;
    }

    /// <summary>
    /// For each object type, the database is queried only when the option is CreateOrUseExisting or
    /// recreate is set. Create always creates, dropping first when recreate is set;
    /// CreateOrUseExisting creates when the object is missing or recreate is set; any other option
    /// creates nothing.
    /// </summary>
    internal void CreateSyncObjects(SyncObjectType[] syncObjects, DbSyncCreationOption creationOption, bool recreate, SyncProviderAdapterConfiguration adapterConfiguration, TableTemplateParameters parameters) {
      foreach (var objectType in syncObjects) {
        var objectName = adapterConfiguration.GetNameForObjectType(objectType);
        var objectTypeName = Enum.GetName(typeof(SyncObjectType), objectType);

        bool drop = false;
        bool create = false;
        bool exists = false;

        if (creationOption == DbSyncCreationOption.CreateOrUseExisting || recreate) {
          exists = this.syncConnection.ObjectExists(objectType, objectName);
        }
                
        switch (creationOption) {
        case DbSyncCreationOption.Create:
          create = true;
          drop = recreate; 
          break;
        case DbSyncCreationOption.CreateOrUseExisting:
          create = !exists || recreate;
          drop = recreate;
          break;
        }

        // In Provision, recreate can be true only for the trigger group, after new filter columns
        // were added to the tracking table, so this step runs there for triggers.
        if (drop) {
          var localTableName = LocalName;
          string triggerOn = string.Empty;
          if (SyncObjectTypeUtils.GetSyncObjectDatabaseType(objectType) == DatabaseObjectType.Trigger) {
            triggerOn = adapterConfiguration.GetNameForObjectType(SyncObjectType.Table);
          }
          this.syncConnection.DropTrigger(localTableName, objectName);
        }

        if (create) {
          SyncTracer.Info("Creating {1} '{0}' as it does not exist", objectName, objectTypeName);
          this.syncConnection.CreateObject(objectType, objectName, parameters);
        }
        else {
          SyncTracer.Info("Skipping creation of {1} '{0}' since it already exists", objectName, objectTypeName);
        }

      }
    }

    /// <summary>
    /// Chooses the existence check by database object type and throws for any type other than
    /// table, trigger or procedure. Create returns true without querying the database,
    /// CreateOrUseExisting returns true only when the object is absent, and any other option
    /// returns false.
    /// </summary>
    internal bool NeedCreateObject(string name, DatabaseObjectType objectType, DbSyncCreationOption creationOption) {
      string objectTypeName = Enum.GetName(typeof(DatabaseObjectType), objectType);

      Func<string, bool> exists = null;
      switch (objectType) {
      case DatabaseObjectType.Table: exists = this.syncConnection.TableExists; break;
      case DatabaseObjectType.Trigger: exists = this.syncConnection.TriggerExists; break;
      case DatabaseObjectType.Procedure: exists = this.syncConnection.ProcedureExists; break;
      default: throw new Exception("");
      }

      bool create = false;
      switch (creationOption) {
      case DbSyncCreationOption.Create:
        create = true;
        break;
      case DbSyncCreationOption.CreateOrUseExisting:
        create = !exists(name);
        break;
      }

      if (create) {
        SyncTracer.Info("Creating {1} '{0}' as it does not exist", name, objectTypeName);
      }
      else {
        SyncTracer.Info("Skipping creation of {1} '{0}' since it already exists", name, objectTypeName);
      }

      return create;
    }

    #endregion internals


    #region provisioning

    /// <summary>
    /// Steps run in a fixed order: version check, filter validation, name building, template
    /// parameters, base table, tracking table, triggers, then procedures. Triggers follow the
    /// tracking-table step so they can be recreated when it gains columns. Errors are logged and
    /// rethrown, and the connection is ended in the finally block.
    /// </summary>
    protected internal void Provision()
    {
      this.syncConnection.BeginConnection();

      try
      {
        SyncTracer.Info("----- Scripting Provisioning of Table '{0}' -----", LocalName);
        // Runs before anything is created, so a version mismatch that throws stops provisioning
        // before any object is touched.
        syncConnection.VerifyRuntimeAndSchemaVersionsMatch(false);

        // A filter clause with no filter columns is rejected; filter columns without a clause are
        // allowed.
        if (!string.IsNullOrEmpty(FilterClause) && FilterColumns.Count == 0)
        {
          throw new ArgumentException(string.Format("Setting FilterClause requires that the columns being filtered on are added to the SqlSyncTableProvisioning object using the AddFilterColumn function.  Table '{0}' was found to have a FilterClause but no FilterColumns.  Please ensure that all the columns specified in the FilterClause were added.", this.table.LocalName));
        }

        var adapterConfiguration = GetAdapterConfig();

        // One parameter set, built from the names and filters above, is shared by every object
        // created below.
        var parameters = syncConnection.CreateTableTemplateParameters(adapterConfiguration.TableName, adapterConfiguration.TrackingTableName,
          adapterConfiguration.TrackingTableNameShort, table.Columns, filterColumns, filterParameters, filterClause);
        // Becomes true only when filter columns are added to an existing tracking table; it then
        // forces triggers to be dropped and recreated.
        bool trackingTableColumnsModified = false;

        SyncTracer.Info("Create Table Option: {0}", createTable);
        if (NeedCreateObject(adapterConfiguration.TableName, DatabaseObjectType.Table, createTable)) {
          syncConnection.CreateObject(SyncObjectType.Table, adapterConfiguration.TableName, parameters);
        }

        SyncTracer.Info("Create Tracking Table Option: {0}", createTrackingTable);
        if (NeedCreateObject(adapterConfiguration.TrackingTableName, DatabaseObjectType.Table, createTrackingTable))
        {
          syncConnection.CreateObject(SyncObjectType.TrackingTable, adapterConfiguration.TrackingTableName, parameters);
           
          // Population happens only in the same run that creates the tracking table; an existing
          // tracking table is never refilled here.
          if (populateTrackingTable == DbSyncCreationOption.Create || populateTrackingTable == DbSyncCreationOption.CreateOrUseExisting)
          {
            SyncTracer.Info("Populating from base table");
            syncConnection.PopulateTrackingTable(adapterConfiguration.TableName, adapterConfiguration.TrackingTableName, table.PkColumns, filterColumns);
            SyncTracer.Info("Done Populating from base table");
          }
        }
        else if (FilterColumns.Count > 0)
        {
          // If filter changed, new filter columns are added to the tracking table and populated
          List<string> trackingTableColumns = Enumerable.ToList<string>(Enumerable.Select<DbSyncColumnDescription, string>(syncConnection.GetTrackingTableColumns(adapterConfiguration.TrackingTableName), c => c.UnquotedName));

          // Keeps filter columns missing from the existing tracking table, comparing unquoted
          // names with the connection's comparer. For example, with tracking columns Id and Region
          // and filter columns Region and Country, only Country is added.
          var newTrackingTableColumns = Enumerable.ToList<DbSyncColumnDescription>(Enumerable.Where<DbSyncColumnDescription>(FilterColumns, c => !Enumerable.Contains<string>(trackingTableColumns, c.UnquotedName, syncConnection.StringComparator())));
          if (Enumerable.Count<DbSyncColumnDescription>(newTrackingTableColumns) > 0)
          {
            SyncTracer.Info("Filter columns '{0}' needs to be added to triggers and side table", string.Join(", ", newTrackingTableColumns.ConvertAll(c => c.UnquotedName).ToArray()));
            syncConnection.AddNewFilterColumn(adapterConfiguration.TrackingTableName, newTrackingTableColumns);
            // The population command receives every filter column, not just the newly added ones.
            syncConnection.ExecuteCommand(syncConnection.PopulateTrackingTableNewFilterColumns(adapterConfiguration.TableName, adapterConfiguration.TrackingTableName, table.PkColumns, filterColumns));
            trackingTableColumnsModified = true;
          }
        }
        SyncTracer.Info("Create Trigger Option: {0}", createTriggers);
        // With trackingTableColumnsModified true, existing triggers are replaced even under
        // CreateOrUseExisting.
        CreateSyncObjects(SyncObjectTypeGroups.TableTriggers, CreateTriggers, trackingTableColumnsModified, adapterConfiguration, parameters);

        SyncTracer.Info("Create Procedures Option: {0}", createProcedures);
        SyncTracer.Info("Create Additional Procedures Option: {0}", createProceduresForAdditionalScope);
        // Procedures are never forced to recreate, so under CreateOrUseExisting existing
        // procedures are kept.
        CreateSyncObjects(SyncObjectTypeGroups.TableProcedures, CreateProcedures, false, adapterConfiguration, parameters);

        SyncTracer.Info("--- END Provisioning Table '{0}' ---", LocalName);
      }
      catch (Exception ex)
      {
        SyncTracer.Error("Caught exception: {0}", ex);
        throw;
      }
      finally
      {
        this.syncConnection.EndConnection();
      }

    }


    protected void Apply(DbTransaction transaction)
    {
      // A null transaction throws before any provisioning work starts.
      if (transaction == null)
      {
        throw new ArgumentNullException("transaction");
      }

      Provision();
    }

    #endregion provisioning


    #region helpers

    /// <summary>
    /// Central guard behind the setters and AddFilterColumn; itemName appears in the exception
    /// message.
    /// </summary>
    private void EnsureTemplateIsUnchanged(String itemName)
    {
      if (FromTemplate)
      {
        throw new DbProvisioningException(string.Format("Cannot alter {0} when a scope is being created from a template", itemName));
      }
    }

    /// <summary>
    /// Writes the fields directly, bypassing the template guard, so it stays usable from the
    /// constructor.
    /// </summary>
    private void SetAllCreationOptions(DbSyncCreationOption option)
    {
      createTable = option;
      populateTrackingTable = option;
      createProcedures = option;
      createProceduresForAdditionalScope = option;
      createTriggers = option;
      createTrackingTable = option;
    }

    /// <summary>
    /// Rejects descriptions with an empty local or global name, no columns, or no primary key
    /// columns; PkColumns is later passed to the tracking-table population steps.
    /// </summary>
    private void CheckTableDescription(DbSyncTableDescription tableDescription)
    {
      if (String.IsNullOrEmpty(tableDescription.LocalName))
      {
        throw new DbProvisioningException("Cannot use a DbSyncTableDescription with an empty local table name for scope provisioning.");
      }
      if (String.IsNullOrEmpty(tableDescription.GlobalName))
      {
        throw new DbProvisioningException("Cannot use a DbSyncTableDescription with an empty local table name for scope provisioning.");
      }
      if (tableDescription.Columns.Count == 0)
      {
        throw new DbProvisioningException("Cannot use a DbSyncTableDescription with an empty column list for table provisioning.");
      }
      if (Enumerable.Count<DbSyncColumnDescription>(tableDescription.PkColumns) == 0)
      {
        throw new DbProvisioningException(string.Format("Cannot use a DbSyncTableDescription with no primary key columns defined for synchronization provisioning. Ensure that you have specified primary key columns for table '{0}'", tableDescription.LocalName));
      }
    }

    #endregion helpers


    #region private vars
    private DbSyncCreationOption createProcedures;
    private DbSyncCreationOption createProceduresForAdditionalScope;
    private DbSyncCreationOption createTable;
    private DbSyncCreationOption createTrackingTable;
    private DbSyncCreationOption createTriggers;
    private SyncSqlParameterCollection filterParameters;
    private bool fromTemplate;
    /// <summary>
    /// Set once in the constructor; names, columns and primary keys are all read from it.
    /// </summary>
    private DbSyncTableDescription table;
    private Collection<DbSyncColumnDescription> filterColumns;
    private string filterClause;
    #endregion


  }
}
