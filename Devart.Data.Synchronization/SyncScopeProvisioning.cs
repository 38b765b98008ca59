/*
 * Provisions a synchronization scope or a scope template in a database by writing its
 * configuration and scope entries and then provisioning each table, all through one connection
 * object made by the subclass. The table set comes from one of two sources.
 * PopulateFromScopeDescription builds it from a scope description, while PopulateFromTemplate
 * rebuilds it from a stored template's configuration and records that template's configuration id.
 * The Tables collection and templateConfigId are the shared state: population fills them, the
 * Set...Default methods adjust per-table options, and Apply or Script then runs Provision, which
 * branches on both. Script takes the same path with statement recording switched on and returns
 * the recorded text.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Synchronization.Data;

namespace Devart.Data.Synchronization
{
    /// <summary>
    /// Base class for handling scope provisioning.
    /// </summary>
    public abstract class SyncScopeProvisioning
    {
        /// <summary>
        /// Created once by the subclass factory in the constructor. It holds the database
        /// connection, command timeout, default prefix and default schema that the public
        /// properties read and write. The parameterless constructor leaves it null, so every member
        /// that touches it needs it assigned first.
        /// </summary>
        internal SyncConnection syncConnection;

        private string scopeName;
        private SyncScopeProvisioningType provisioningType;
        private SyncTableProvisioningCollection tables;
        /// <summary>
        /// Guid.Empty means the tables did not come from a template. PopulateFromTemplate sets it
        /// to the template's configuration id, and PopulateFromScopeDescription resets it.
        /// Provision and CheckScopeParameters both choose their path from it.
        /// </summary>
        private Guid templateConfigId;
        private string userComment;

        //
        // Abstract Methods
        //

        /// <summary>
        /// Abstract factory method for creating a SyncConnection.  The implementer
        /// must create an instance of the appropriate SyncConnection type and return.
        /// </summary>
        /// <param name="connection">DbConnection being passed into the constructor</param>
        internal abstract SyncConnection CreateSyncConnection(DbConnection connection);
        
        /// <summary>
        /// Abstract factory method for creating a SyncTableProvisioning.  The implementer
        /// must create an instance of the appropriate SyncTableProvisioning type and return.
        /// </summary>
        /// <param name="connection">DbConnection being passed into the constructor</param>
        /// <param name="table">DbSyncTableDescription to use to create the SyncTableProvisioning instance</param>
        protected abstract SyncTableProvisioning CreateTableProvisioning(DbConnection connection, DbSyncTableDescription table);

        //
        // Protected Constructors
        //

        protected SyncScopeProvisioning()
        {
        }

        /// <summary>
        /// Sets up the connection wrapper, the provisioning kind and an empty table collection,
        /// then loads the description. A null description is accepted and leaves Tables empty.
        /// </summary>
        protected SyncScopeProvisioning(DbConnection connection, DbSyncScopeDescription scopeDescription, SyncScopeProvisioningType provisioningType)
        {
            // Checked before the factory call, so CreateSyncConnection never receives null.
            if (connection == null)
                throw new ArgumentNullException("connection");

            // Calls the abstract factory from the base constructor, so the override runs before
            // the derived constructor body. It must not rely on fields set there. The wrapper must
            // exist before the property setters below, because they write through to it.
            syncConnection = CreateSyncConnection(connection);
            this.provisioningType = provisioningType;
            this.tables = new SyncTableProvisioningCollection();

            // Stores the same connection on the wrapper through the private Connection property.
            // Table provisionings created during population receive it from there.
            Connection = connection;
            // Default of 30 seconds, held on the wrapper.
            CommandTimeout = 30;

            // Runs last, because it clears tables and copies ObjectPrefix and ObjectSchema from
            // the wrapper.
            PopulateFromScopeDescription(scopeDescription);
        }

        //
        // Public Properties
        //

        /// <summary>
        /// Specifies a time-out value, in seconds, of all commands that will be issued to
        /// create objects in the database.
        /// </summary>
        public int CommandTimeout
        {
            // Stored on the connection wrapper, so it applies to every command issued through it,
            // including those from table provisioning.
            get { return syncConnection.CommandTimeout; }
            set { syncConnection.CommandTimeout = value; }
        }
        
        /// <summary>
        /// Specifies the default prefix for all database objects that are being 
        /// created based on the scope description.
        /// </summary>
        public string ObjectPrefix
        {
            get { return syncConnection.DefaultObjectPrefix; }
            // Kept as the wrapper default, which new table provisionings copy when created. It is
            // also pushed to tables already in the collection, so setting it before or after
            // population gives each table the same prefix.
            set { syncConnection.DefaultObjectPrefix = value ; 
                foreach (SyncTableProvisioning table in tables)
                    table.ObjectPrefix = value;
            }
        }

        /// <summary>
        /// Specifies the default schema for all database objects that are being 
        /// created based on the scope description.
        /// </summary>
        public string ObjectSchema
        {
            get { return syncConnection.DefaultSchema; }
            // Same two-way propagation as ObjectPrefix: the wrapper default for future tables and
            // a direct update of existing ones.
            set { syncConnection.DefaultSchema = value;
                foreach (SyncTableProvisioning table in tables)
                    table.ObjectSchema = value;
            }
        }

        /// <summary>
        /// Retrieves the scope name to be provisioned
        /// </summary>
        public string ScopeName
        {
            // Assigned only by the population methods, so it stays null until one of them succeeds
            // in setting it.
            get { return scopeName; }
        }

        /// <summary>
        /// Retrieves the collection of tables to be provisioned on this
        /// database.
        /// </summary>
        public SyncTableProvisioningCollection Tables
        {
            get { return tables; }
        }

        /// <summary>
        /// User comment which will appear in the scope information table on the client.
        /// </summary>
        public string UserComment
        {
            // PopulateFromScopeDescription overwrites this with the description's comment;
            // PopulateFromTemplate leaves it unchanged.
            get { return userComment;  }
            set { userComment = value; }
        }

        //
        // Main Logic Methods
        //

        public bool ScopeExists(string scopeName)
        {
            // The exception is traced and rethrown with a bare throw, which keeps the original
            // stack. Unlike Apply, no BeginConnection and EndConnection pair wraps this call.
            try
            {
                return syncConnection.ScopeExists(scopeName);
            }
            catch (Exception e)
            {
                SyncTracer.Error("Caught exception: {0}", e);
                throw;
            }
        }

        /// <summary>
        /// Performs provisioning of the database based upon the given ScopeName
        /// or template name.
        /// </summary>
        public void Apply()
        {
            // Opened before the try and closed in finally, so the connection is released on
            // success and on failure. Provision opens and closes its own pair inside this one.
            syncConnection.BeginConnection();
                
            try
            {
                SyncTracer.Info("----- Provisioning {2} '{0}' on Database '{1}' -----", ScopeName, syncConnection.DbConnection.Database, provisioningType.ToString());

                syncConnection.VerifyRuntimeAndSchemaVersionsMatch(false);
                // Runs before Provision begins its transaction, so a scope that is already being
                // provisioned fails before anything is written.
                syncConnection.ThrowExceptionIfProvisioning(scopeName);

                // Passes the field value, so Provision's parameter always matches the provisioning
                // kind given to the constructor.
                Provision(provisioningType);

                SyncTracer.Info("--- END Provisioning {2} '{0}' on Database '{1}' ---", ScopeName, syncConnection.DbConnection.Database, provisioningType.ToString());
            }
            catch (Exception e)
            {
                SyncTracer.Error("Caught exception: {0}", e);
                throw;
            }
            finally
            {
                syncConnection.EndConnection();
            }
        }

        /// <summary>
        /// Returns a script describing the provisioning behavior that
        /// would provision a scope given this ScopeName and Tables collection.
        /// </summary>
        public string Script()
        {
            syncConnection.BeginConnection();
            // Recording starts before anything runs, so the returned Script holds every statement
            // Provision issues, and recording is always ended in the inner finally even when the
            // version check or Provision throws.
            syncConnection.BeginScriptRecording();
            
            try
            {
                SyncTracer.Info("----- Scripting Creation of {2} '{0}' on Database '{1}' -----", ScopeName, syncConnection.DisplayDatabaseName, provisioningType.ToString());
                
                try
                {
                    // Unlike Apply, scripting does not call ThrowExceptionIfProvisioning.
                    syncConnection.VerifyRuntimeAndSchemaVersionsMatch(false);

                    Provision(provisioningType);
                    // Read inside the try, before the finally ends recording and closes the
                    // connection.
                    return syncConnection.Script;
                }
                finally
                {
                    // Recording ends before the connection closes, and the END trace line is
                    // written on both success and failure.
                    syncConnection.EndScriptRecording();
                    syncConnection.EndConnection();

                    SyncTracer.Info("--- END Scripting Creation of {2} '{0}' on Database '{1}' ---", ScopeName, syncConnection.DisplayDatabaseName, provisioningType.ToString());
                }
            }
            catch (Exception e)
            {
                SyncTracer.Error("Caught exception: {0}", e);
                throw;
            }
        }

        /// <summary>
        /// Given a DbSyncScopeDescription, populates the Tables collection and related
        /// provisioning properties.
        /// </summary>
        public void PopulateFromScopeDescription(DbSyncScopeDescription scopeDescription)
        {
            // Tables and templateConfigId are cleared first, so even a null description resets the
            // object to an empty, non-template state. In that case, scopeName and userComment keep
            // their previous values.
            try
            {
                tables.Clear();
                this.templateConfigId = Guid.Empty;

                if (scopeDescription != null)
                {
                    SyncTracer.Info("----- Populating {0} Provisioning from Scope Description for '{1}' -----", provisioningType.ToString(), scopeDescription.ScopeName);

                    // Validation runs after the clear, so an invalid description leaves Tables
                    // empty rather than holding the old tables.
                    CheckScopeDescription(scopeDescription);

                    userComment = scopeDescription.UserComment;
                    scopeName = scopeDescription.ScopeName;

                    // Re-create the collection based on the scope description.
                    foreach (DbSyncTableDescription table in scopeDescription.Tables)
                    {
                        SyncTracer.Info("Adding Table Provisioning for '{0}'", table.GlobalName);
                        // The factory receives the wrapper's connection. Each new table copies the
                        // current prefix and schema defaults, matching what the property setters
                        // would push.
                        SyncTableProvisioning tableProvisioning = CreateTableProvisioning(Connection, table);
                        tableProvisioning.ObjectPrefix = ObjectPrefix;
                        tableProvisioning.ObjectSchema = ObjectSchema;

                        tables.Add(tableProvisioning);
                    }

                    SyncTracer.Info("--- END Populating {0} Provisioning from Scope Description for '{1}' ---", provisioningType.ToString(), scopeDescription.ScopeName);
                }
            }
            catch (Exception e)
            {
                SyncTracer.Error("Caught exception: {0}", e);
                throw;
            }
        }

        public void PopulateFromTemplate(string scopeName, string templateName)
        {
            // The connection opens before the argument checks, so even argument errors pass
            // through the trace and the finally that closes it.
            syncConnection.BeginConnection();

            try
            {
                if (String.IsNullOrEmpty(scopeName))
                    throw new ArgumentException("scopeName");

                if (String.IsNullOrEmpty(templateName))
                    throw new ArgumentException("templateName");

                // Only Scope provisioning can be filled from a template, because a template-built
                // scope reuses the template's configuration instead of defining its own.
                if (provisioningType == SyncScopeProvisioningType.Template)
                {
                    throw new DbProvisioningException(
                        "Cannot populate a template from a template.  To call PopulateFromTemplate, you must be creating a Scope, not a template.  Please specify SqlSyncScopeProvisioningType.Scope in the constructor of SqlSyncScopeProvisioning.");
                }

                SyncTracer.Info("----- Populating Scope Provisioning from Scope Template '{0}' for '{1}' -----", templateName, scopeName);

                syncConnection.VerifyRuntimeAndSchemaVersionsMatch(true);

                // The name and table reset happen only after every check passes. A later failure,
                // for example while reading the configuration, leaves Tables empty or partly
                // filled.
                this.scopeName = scopeName;
                Tables.Clear();

                SyncProviderScopeConfiguration config = syncConnection.ReadScopeConfigurationForTemplate(templateName);
                // Keeping this id makes Provision skip CreateStoreObjects and the new
                // configuration entry, and link the scope to the template's existing
                // configuration.
                templateConfigId = config.ConfigurationId;

                foreach (SyncProviderAdapterConfiguration adapter in config.AdapterConfigurations)
                {
                    DbSyncTableDescription tableDesc = new DbSyncTableDescription();
                    // Table names read from the stored configuration pass through UnquoteName
                    // before becoming description names.
                    tableDesc.LocalName = syncConnection.UnquoteName(adapter.TableName);
                    tableDesc.GlobalName = syncConnection.UnquoteName(adapter.GlobalTableName);
                    foreach (DbSyncColumnDescription column in adapter.Columns)
                    {
                        tableDesc.Columns.Add(column);
                    }

                    // Uses the wrapper's connection directly, the same object the private
                    // Connection property returns.
                    SyncTableProvisioning tableProvisioning = CreateTableProvisioning(syncConnection.DbConnection, tableDesc);
                    tableProvisioning.ObjectPrefix = ObjectPrefix;
                    tableProvisioning.ObjectSchema = ObjectSchema;

                    // The procedure name is copied from the template so that
                    // ExecuteCommandWithParameters can later call it to test the filter values.
                    tableProvisioning.SelectChangesProcName = adapter.SelectChangesProcName;
                    tableProvisioning.FilterClause = adapter.FilterClause;

                    SyncTracer.Info("Adding Table Provisioning for Local Table '{0}'", tableProvisioning.LocalName);
                    SyncTracer.Info(1, "FilterClause: {0}", new object[]{tableProvisioning.FilterClause ?? String.Empty});

                    foreach (string filterColumn in adapter.FilterColumns)
                    {
                        SyncTracer.Info(1,"FilterColumn: {0}", new object[]{"[" + filterColumn + "]"});
                        // Columns are looked up by the name wrapped in square brackets. For
                        // example, a filter column CustomerId is found under the key
                        // "[CustomerId]" among the columns copied from the adapter.
                        tableProvisioning.FilterColumns.Add(tableDesc.Columns["[" + filterColumn + "]"]);
                    }

                    foreach (SyncProviderFilterParameter filterParameter in adapter.FilterParameters)
                    {
                        // Only the parameter name is copied. The value stays unset, and the caller
                        // must fill it before Apply, because CheckScopeParameters rejects null or
                        // DBNull values on template-built scopes.
                        DbParameter param = syncConnection.CreateParameter();
                        param.ParameterName = filterParameter.ParameterName;

                        tableProvisioning.FilterParameters.Add(param);
                    }

                    Tables.Add(tableProvisioning);
                }

                // After the collection is populated, we want to
                // set all of the defaults to "UseExisting" to guarantee
                // compatibility.
                SetCreateTableDefault(DbSyncCreationOption.UseExisting);
                // These setters only touch tables already in the collection, which is why they run
                // after the loop has added every table.
                SetCreateTrackingTableDefault(DbSyncCreationOption.UseExisting);
                SetPopulateTrackingTableDefault(DbSyncCreationOption.UseExisting);
                SetCreateTriggersDefault(DbSyncCreationOption.UseExisting);
                SetCreateProceduresDefault(DbSyncCreationOption.UseExisting);
                SetCreateProceduresForAdditionalScopeDefault(DbSyncCreationOption.UseExisting);

                foreach (SyncTableProvisioning table in Tables)
                {
                    // Marks every table as coming from a template; each SyncTableProvisioning
                    // reads this flag itself.
                    table.FromTemplate = true;
                }
            }
            catch (Exception e)
            {
                SyncTracer.Error("Caught exception: {0}", e);
                throw;
            }
            finally
            {
                syncConnection.EndConnection();
                // Runs on success and on failure, so the END trace line can follow an error trace.
                SyncTracer.Info("--- END Populating Scope Provisioning from Scope Template '{0}' for '{1}' ---", templateName, scopeName);
            }
        }

        /// <summary>
        /// The name is checked and the versions are verified before the lookup. No BeginConnection
        /// and EndConnection pair wraps it.
        /// </summary>
        public bool TemplateExists(string templateName)
        {
            try
            {
                if (String.IsNullOrEmpty(templateName))
                    throw new ArgumentException("templateName");

                syncConnection.VerifyRuntimeAndSchemaVersionsMatch(false);

                return syncConnection.TemplateExists(templateName);
            }
            catch (Exception e)
            {
                SyncTracer.Error("Caught exception: {0}", e);
                throw;
            }
        }

        /// <summary>
        /// Each Set...Default method overwrites one option on the tables currently in the
        /// collection only. Tables added later keep their own values, so call these after
        /// population.
        /// </summary>
        public void SetCreateProceduresDefault(DbSyncCreationOption defaultOption)
        {
            foreach (SyncTableProvisioning table in tables)
                table.CreateProcedures = defaultOption;
        }

        public void SetCreateProceduresForAdditionalScopeDefault(DbSyncCreationOption defaultOption)
        {
            foreach (SyncTableProvisioning table in tables)
                table.CreateProceduresForAdditionalScope = defaultOption;
        }

        public void SetCreateTableDefault(DbSyncCreationOption defaultOption)
        {
            foreach (SyncTableProvisioning table in tables)
                table.CreateTable = defaultOption;
        }

        public void SetCreateTrackingTableDefault(DbSyncCreationOption defaultOption)
        {
            foreach (SyncTableProvisioning table in tables)
                table.CreateTrackingTable = defaultOption;
        }

        public void SetCreateTriggersDefault(DbSyncCreationOption defaultOption)
        {
            foreach (SyncTableProvisioning table in tables)
                table.CreateTriggers = defaultOption;
        }

        public void SetPopulateTrackingTableDefault(DbSyncCreationOption defaultOption)
        {
            foreach (SyncTableProvisioning table in tables)
                table.PopulateTrackingTable = defaultOption;
        }

        /// <summary>
        /// Builds the configuration that gets serialized into the configuration entry. It holds the
        /// template flag plus one adapter configuration per table, in collection order.
        /// </summary>
        internal SyncProviderScopeConfiguration GetProviderConfig()
        {
            SyncProviderScopeConfiguration scopeConfiguration = new SyncProviderScopeConfiguration();
            scopeConfiguration.IsTemplate = (provisioningType == SyncScopeProvisioningType.Template);

            foreach (SyncTableProvisioning table in tables)
            {
                SyncProviderAdapterConfiguration adapter = table.GetAdapterConfig();
                scopeConfiguration.AdapterConfigurations.Add(adapter);
            }

            return scopeConfiguration;
        }

        //
        // Private Helpers
        //

        private DbConnection Connection
        {
            get { return syncConnection.DbConnection; }
            set { syncConnection.DbConnection = value; }
        }

        /// <summary>
        /// The parameter shadows the field of the same name. Apply and Script pass the field, so
        /// the two always agree.
        /// </summary>
        private void Provision(SyncScopeProvisioningType provisioningType)
        {
            syncConnection.BeginConnection();

            DbTransaction trans = null;

            try
            {
                // All entry writes and table provisioning share this ReadCommitted transaction on
                // the same connection, and any exception below rolls it back.
                trans = syncConnection.DbConnection.BeginTransaction(IsolationLevel.ReadCommitted);

                // Create all of the store objects only if we have either a Template
                // provisioning or a regular provisioning with a null templateConfigId.

                if ((provisioningType == SyncScopeProvisioningType.Template) ||
                    ((provisioningType == SyncScopeProvisioningType.Scope) && (templateConfigId == Guid.Empty)))
                {
                    // Store objects are created for templates and for stand-alone scopes. A scope
                    // built from a template skips this step, because the template's provisioning
                    // already ran it.
                    syncConnection.CreateStoreObjects();
                }

                // A template-built scope reuses the template's id and writes no new configuration.
                // Otherwise a fresh id is generated and the serialized GetProviderConfig output is
                // stored under it, then used for the scope or template entry and the status
                // update.
                Guid configId = templateConfigId;

                // Guard against null template ids, just in case
                if (configId == Guid.Empty)
                {
                    configId = Guid.NewGuid();
                    syncConnection.AddScopeConfigEntry(configId, SyncUtils.SerializeObject(GetProviderConfig()));
                }

                switch (provisioningType)
                {
                    case SyncScopeProvisioningType.Scope:

                        // May execute each table's select-changes procedure to test the filter
                        // values, before any scope entry is written.
                        CheckScopeParameters();

                        SyncProviderScopeParameters scopeParameters = GetParameterDescription();
                        
                        // Written only when some table has filter parameters. CheckScopeParameters
                        // rejects parameters on scopes not built from a template, so only
                        // template-built scopes reach this branch.
                        if (scopeParameters.AdapterParameters.Count > 0)
                        {
                            TraceParameters(scopeParameters);
                            // The description is built a second time here rather than reusing
                            // scopeParameters; both come from the same tables.
                            syncConnection.AddScopeParametersEntry(scopeName, SyncUtils.SerializeObject(GetParameterDescription()));
                        }

                        // Each scope entry gets its own new id and links scopeName to configId,
                        // which several scopes can share when they come from one template.
                        syncConnection.AddScopeEntry(Guid.NewGuid(), scopeName, configId, userComment);
                        break;

                    case SyncScopeProvisioningType.Template:

                        // Templates must leave every filter parameter without a value; see
                        // CheckTemplateParameters.
                        CheckTemplateParameters();

                        syncConnection.AddScopeTemplateEntry(scopeName, configId, userComment);
                        break;
                }

                // Tables are provisioned after the entries, in collection order.
                foreach (SyncTableProvisioning tableProvisioning in tables)
                {
                    tableProvisioning.Provision();
                }

                // The status update is the last write before commit, so it is stored only when
                // every table has provisioned without error.
                syncConnection.UpdateScopeStatus(configId, 'C');

                if (trans != null)
                    trans.Commit();
            }
            catch (Exception ex)
            {
                // Rollback also covers the validation exceptions thrown above, so a rejected
                // parameter set leaves no entries behind.
                if (trans != null)
                    trans.Rollback();

                throw ex;
            }
            finally
            {
                syncConnection.EndConnection();
            }
        }

        /// <summary>
        /// Only emits trace lines when info tracing is on, and skips the loops otherwise. It writes
        /// each parameter's name and value.
        /// </summary>
        private void TraceParameters(SyncProviderScopeParameters parameterDescription)
        {
            if (SyncTracer.IsInfoEnabled())
            {
                foreach (SyncProviderAdapterParameters tableParam in parameterDescription.AdapterParameters)
                {
                    SyncTracer.Info("FilterParameters for Table '{0}'", tableParam.TableName);
                    foreach (SyncProviderFilterParameter param in tableParam.FilterParameters)
                    {
                        SyncTracer.Info(1, "Parameter Value for {0}: {1}", param.ParameterName, param.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Tables with no filter parameters are left out, so an empty AdapterParameters list means
        /// no table in the scope is filtered.
        /// </summary>
        private SyncProviderScopeParameters GetParameterDescription()
        {
            SyncProviderScopeParameters scopeParameters = new SyncProviderScopeParameters();

            foreach (SyncTableProvisioning table in tables)
            {
                if (table.FilterParameters.Count > 0)
                {
                    SyncProviderAdapterParameters adapterParameters = new SyncProviderAdapterParameters();

                    adapterParameters.TableName = table.LocalName;

                    foreach (DbParameter parameter in table.FilterParameters)
                    {
                        // Each DbParameter is wrapped so its name and value can be serialized into
                        // the parameters entry.
                        SyncProviderFilterParameter filterParameter = new SyncProviderFilterParameter(parameter);
                        adapterParameters.FilterParameters.Add(filterParameter);
                    }

                    scopeParameters.AdapterParameters.Add(adapterParameters);
                }
            }

            return scopeParameters;
        }

        /// <summary>
        /// For a template-built scope, every filter parameter needs a value that is neither null
        /// nor DBNull, and each table that has parameters is then test-run. For any other scope,
        /// filter parameters are rejected outright, and the message names the first one found.
        /// </summary>
        private void CheckScopeParameters()
        {
            if (provisioningType == SyncScopeProvisioningType.Scope)
            {
                foreach (SyncTableProvisioning table in Tables)
                {
                    if (templateConfigId != Guid.Empty)
                    {
                        foreach (DbParameter param in table.FilterParameters)
                        {
                            if (CheckOnNull(param))
                            {
                                throw new DbProvisioningException(String.Format("Scopes created from a template must define values for each of the FilterParameters.  Parameter '{0}' on Table '{1}' is missing a value.  Please ensure that values have been given for all FilterParameters.", param.ParameterName, table.LocalName));
                            }
                        }

                        if (table.FilterParameters.Count > 0)
                            ExecuteCommandWithParameters(table);
                    }
                    else
                    {
                        if (table.FilterParameters.Count != 0)
                        {
                            throw new DbProvisioningException(String.Format("Scopes not created from a template cannot have FilterParameters.  Parameter '{0}' was found on Table '{1}'.  Please ensure that no FilterParameters are being defined on a scope that is not created from a template.", table.FilterParameters[0].ParameterName, table.LocalName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The opposite of the scope rule: a template may declare filter parameters but must leave
        /// every value null or DBNull.
        /// </summary>
        private void CheckTemplateParameters()
        {
            if (provisioningType == SyncScopeProvisioningType.Template)
            {
                foreach (SyncTableProvisioning table in Tables)
                {
                    foreach (DbParameter param in table.FilterParameters)
                    {
                        if (!CheckOnNull(param))
                        {
                            throw new DbProvisioningException(String.Format("Template definitions are not allowed to have values assigned to a FilterParameter.  Parameter '{0}' on Table '{1}' was found to have a value.  Values are only defined in scopes that are created using the template.", param.ParameterName, table.LocalName));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rejects an empty scope name and an empty table list before any table provisioning is
        /// created.
        /// </summary>
        private void CheckScopeDescription(DbSyncScopeDescription scopeDesc)
        {
            if (String.IsNullOrEmpty(scopeDesc.ScopeName))
            {
                throw new DbProvisioningException("Cannot use a DbSyncScopeDescription with an empty scope name for scope provisioning.");
            }

            if (scopeDesc.Tables.Count == 0)
            {
                throw new DbProvisioningException("Cannot provision a scope that includes zero tables.  Please add tables to your DbSyncScopeDescription to define the set of tables for this scope.");
            }
        }

        /// <summary>
        /// Runs the table's select-changes procedure with the caller's filter values, so wrong
        /// names or values fail during provisioning rather than later. Subclasses may replace this
        /// check.
        /// </summary>
        protected virtual void ExecuteCommandWithParameters(SyncTableProvisioning table)
        {
            syncConnection.BeginConnection();
            
            try
            {
                using (DbCommand cmd = (DbCommand) syncConnection.CreateDbCommandForStoredProcedure(table.SelectChangesProcName))
                {
                    // These four procedure parameters get fixed values so that only the filter
                    // values vary. They are set outside the catch blocks below, so errors here are
                    // not wrapped.
                    cmd.Parameters["sync_min_timestamp"].Value = Int32.MaxValue;
                    cmd.Parameters["sync_metadata_only"].Value = 0;
                    cmd.Parameters["sync_scope_local_id"].Value = 1;
                    cmd.Parameters["sync_initialize"].Value = 1;
                    
                    foreach (DbParameter param in table.FilterParameters)
                    {
                        try
                        {
                            // A name missing from the procedure raises IndexOutOfRangeException,
                            // which is turned into a message naming the parameter, table and
                            // procedure.
                            cmd.Parameters[param.ParameterName].Value = param.Value;
                        }
                        catch (IndexOutOfRangeException ioor)
                        {
                            throw new DbProvisioningException(string.Format("A FilterParameter '{0}' was found on table '{1}' which is not specified on the procedure '{2}'.  Please ensure that no FilterParameters have been added that are not defined by the template.", 
                                param.ParameterName, table.LocalName, table.SelectChangesProcName), ioor);
                        }
                    }

                    try
                    {
                        // A FormatException, such as a value that does not convert to the
                        // parameter's type, gets its own message. Any other failure is wrapped
                        // with the procedure and table names.
                        using (DbDataReader reader = cmd.ExecuteReader())
                        {
                            // Read the procedure (which shouldn't return anything, in any case)
                            // just to make sure it doesn't throw any errors.
                            reader.Read();
                        }
                    }
                    catch (FormatException fe)
                    {
                        throw new DbProvisioningException(string.Format("A value given for a FilterParameter on table '{0}' was found to be incompatible with that parameter's type. ", table.LocalName), fe);
                    }
                    catch (Exception ex)
                    {
                        throw new DbProvisioningException(String.Format("An exception occurred when checking the FilterParameter values given to the procedure '{0}' for table '{1}'.  See the inner exception for more details.", table.SelectChangesProcName, table.LocalName), ex);
                    }
                }
            }
            finally
            {
                syncConnection.EndConnection();
            }
        }

        /// <summary>
        /// Treats both a C# null and DBNull.Value as "no value", so the scope and template checks
        /// accept either form.
        /// </summary>
        private bool CheckOnNull(DbParameter parameter)
        {
            return ((parameter.Value == null) || (parameter.Value == DBNull.Value));
        }
    }

}
