/*
 * Removes synchronization artifacts (scopes, templates and store-wide objects) from a database
 * through a SyncConnection. Each public Deprovision method follows the same sequence: open the
 * connection, load every stored scope configuration into allConfigurationsCache, verify runtime
 * and schema versions, start a ReadCommitted transaction, drop objects and delete metadata rows,
 * then commit. On failure it rolls back and rethrows, and in every case it clears the cache and
 * ends the connection. Objects are dropped through DeprovisionConfiguration, which skips any name
 * that another cached configuration still references, so shared objects survive. The Script
 * methods run the same operations inside script recording and return the recorded text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;

namespace Devart.Data.Synchronization
{
	/// <summary>
	/// Provides the functionality to manage scopes and templates. Only scopes provisioned locally can be deprovisioned with this class.
	/// </summary>
	public abstract class SyncScopeDeprovisioning
	{
		#region SyncConnection

		/// <summary>
		/// Set by the public constructor through CreateSyncConnection; the protected parameterless
		/// constructor leaves it null, so the properties and every method here need it assigned
		/// before use.
		/// </summary>
		internal SyncConnection syncConnection;

		#endregion

		#region Cache

		/// <summary>
		/// Holds every stored configuration only for the duration of one Deprovision call: it is
		/// filled at the start and set back to null in the finally block. The helper methods
		/// dereference it, so they only work inside such a call.
		/// </summary>
		protected List<SyncProviderScopeConfiguration> allConfigurationsCache;

		#endregion

		protected SyncScopeDeprovisioning()
		{

		}

		/// <summary>
		/// Initializes SyncScopeDeprovisioning instance.
		/// </summary>
		/// <param name="connection">A DbConnection on wich this SyncScopeDeprovisioning instance will operate.</param>
		public SyncScopeDeprovisioning(DbConnection connection)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");

			// CreateSyncConnection is virtual and is called from this constructor, so a derived
			// class's override runs before that derived class's own constructor body.
			syncConnection = CreateSyncConnection(connection);
		}

		#region Properties

		/// <summary>
		/// Gets or sets the default timeout for sync commands.
		/// </summary>
		public int CommandTimeout
		{
			get { return syncConnection.CommandTimeout; }
			set { syncConnection.CommandTimeout = value; }
		}

		/// <summary>
		/// Gets or sets a prefix that is prepended to all the generated database object names.
		/// </summary>
		public string ObjectPrefix
		{
			get { return syncConnection.DefaultObjectPrefix; }
			set { syncConnection.DefaultObjectPrefix = value; }
		}

		/// <summary>
		/// Gets or sets a database schema name under which all database objects are to be created.
		/// </summary>
		public string ObjectSchema
		{
			get { return syncConnection.DefaultSchema; }
			set { syncConnection.DefaultSchema = value; }
		}
		#endregion

		/// <summary>
		/// A scope that owns its configuration has its unique objects and config row removed; a
		/// template-based scope only loses its parameters row. Both cases then delete the scope
		/// info row. The cache is built before scopeName is checked, so an empty name still opens
		/// the connection and reads configurations before throwing.
		/// </summary>
		public void DeprovisionScope(string scopeName)
		{
			syncConnection.BeginConnection();

			DbTransaction trans = null;
			try
			{
				BuildConfigurationsCache();
				if (string.IsNullOrEmpty(scopeName))
					throw new ArgumentException("scopeName");

				syncConnection.VerifyRuntimeAndSchemaVersionsMatch(true);

				SyncTracer.Info("----- Deprovisioning Scope '{0}' on Database '{1}' -----", scopeName, syncConnection.DisplayDatabaseName);

				SyncProviderScopeConfiguration configuration = syncConnection.ReadScopeConfiguration(scopeName);

				// The configuration is read before the transaction starts; only the drops and
				// deletes below run inside it, so they commit or roll back together.
				trans = syncConnection.DbConnection.BeginTransaction(IsolationLevel.ReadCommitted);

				// Delete configuration only if it doesn't belong to a Template (like template or non-local scope)
				if (!configuration.IsTemplate)
				{
					DeprovisionConfiguration(configuration);

					// Delete options from SYNC_scope_config table
					syncConnection.DeleteScopeConfigEntry(configuration.ConfigurationId);
				}
				else
					// Delete options from SYNC_scope_parameters table
					syncConnection.DeleteScopeParametersEntry(scopeName);
				
				// Deleting entry from SYNC_scope_info table
				syncConnection.DeleteScopeEntry(scopeName);

				if (trans != null)
					trans.Commit();

				SyncTracer.Info("--- END Deprovisioning Scope '{0}' on Database '{1}' ---", scopeName, syncConnection.DisplayDatabaseName);
			}
			catch (Exception ex)
			{
				// trans is still null if the failure happened before BeginTransaction, so nothing
				// is rolled back in that case; the bare throw keeps the original stack trace.
				if (trans != null)
					trans.Rollback();

				SyncTracer.Error("Caught exception: {0}", ex);
				throw;
			}
			finally
			{
				// Runs on success and failure alike, so the cache never outlives the call and the
				// connection is always released.
				CleanConfigurationsCache();
				syncConnection.EndConnection();
			}
		}

		/// <summary>
		/// Collects object names from every cached configuration except the given one, keeping the
		/// first occurrence of each name under the connection's comparer. Example: A uses {p1, p2}
		/// and B uses {p2, p3}; excluding A gives [p2, p3]. With a null exclusion it covers all
		/// configurations.
		/// </summary>
		internal virtual List<string> GetDistinctStoreObjects(SyncProviderScopeConfiguration exceptConfiguration, Func<SyncProviderAdapterConfiguration, string[]> getAdapterObjects)
		{
			var resultObjects = new List<string>();

			foreach (var configuration in GetAllConfigurationWithExcept(exceptConfiguration))
				foreach (var adapterConfiguration in configuration.AdapterConfigurations)
					foreach (var objectName in getAdapterObjects(adapterConfiguration))
						if (!Enumerable.Contains<string>(resultObjects, objectName, syncConnection.StringComparator()))
							resultObjects.Add(objectName);

			return resultObjects;
		}

		/// <summary>
		/// Returns the names used by this configuration that no other configuration uses, which are
		/// the ones that can be dropped. Example: A {p1, p2}, B {p2, p3}; for A the result is [p1].
		/// With a null configuration the result is every object of every configuration. With a
		/// single cached configuration, GetDistinctStoreObjects returns that configuration's
		/// objects, so all of them are returned.
		/// </summary>
		internal virtual List<string> GetUniqueScopeObjects(SyncProviderScopeConfiguration scopeConfiguration, Func<SyncProviderAdapterConfiguration, string[]> getAdapterObjects)
		{
			List<string> otherObjects = GetDistinctStoreObjects(scopeConfiguration, getAdapterObjects);

			if (allConfigurationsCache.Count == 1 || scopeConfiguration == null)
				return otherObjects;

			// Generating list of objects in the scopeName config that don't occur in other configurations
			return Enumerable.ToList<string>(Enumerable.Except<string>(
				Enumerable.ToList<string>(Enumerable.SelectMany<SyncProviderAdapterConfiguration, string>(scopeConfiguration.AdapterConfigurations,
					conf => getAdapterObjects(conf))),
				otherObjects, syncConnection.StringComparator()));
		}

		/// <summary>
		/// Filters by ConfigurationId. With a null exclusion, or with at most one cached
		/// configuration, it returns the cache list itself rather than a filtered copy.
		/// </summary>
		protected List<SyncProviderScopeConfiguration> GetAllConfigurationWithExcept(SyncProviderScopeConfiguration exceptConfiguration)
		{
			if (exceptConfiguration != null && allConfigurationsCache.Count > 1)
				return Enumerable.ToList<SyncProviderScopeConfiguration>(Enumerable.Where<SyncProviderScopeConfiguration>(allConfigurationsCache,
					conf => conf.ConfigurationId != exceptConfiguration.ConfigurationId));
			return allConfigurationsCache;
		}

		/// <summary>
		/// The eight per-table procedure names; derived classes can override this to change which
		/// procedures count.
		/// </summary>
		protected virtual string[] GetAdapterProcedures(SyncProviderAdapterConfiguration adapterConfiguration)
		{
			return new[]
				{
					adapterConfiguration.SelectChangesProcName, adapterConfiguration.SelectRowProcName,
					adapterConfiguration.InsertProcName, adapterConfiguration.UpdateProcName, adapterConfiguration.DeleteProcName,
					adapterConfiguration.InsertMetadataProcName, adapterConfiguration.UpdateMetadataProcName,
					adapterConfiguration.DeleteMetadataProcName
				};
		}

		/// <summary>
		/// No functions by default, so nothing is dropped in the functions step unless a derived
		/// class returns names here.
		/// </summary>
		protected virtual string[] GetAdapterFunctions(SyncProviderAdapterConfiguration adapterConfiguration)
		{
			return new string[0];
		}

		protected virtual string[] GetAdapterTrakingTables(SyncProviderAdapterConfiguration adapterConfiguration)
		{
			return new[]{adapterConfiguration.TrackingTableName};
		}

		/// <summary>
		/// The insert, update and delete trigger names of one adapter.
		/// </summary>
		protected virtual string[] GetAdapterTriggers(SyncProviderAdapterConfiguration adapterConfiguration)
		{
			return new[]
				{
					adapterConfiguration.InsertTriggerName, adapterConfiguration.UpdateTriggerName, adapterConfiguration.DeleteTriggerName
				};
		}

		/// <summary>
		/// The name is checked before BeginConnection, so an invalid name throws without touching
		/// the connection. The template configuration and the list of scopes based on it are read
		/// outside the transaction.
		/// </summary>
		public void DeprovisionTemplate(string templateName)
		{
			if (string.IsNullOrEmpty(templateName))
				throw new ArgumentException("templateName");
			syncConnection.BeginConnection();

			DbTransaction trans = null;
			try
			{
				BuildConfigurationsCache();
				SyncTracer.Info("----- Deprovisioning Template '{0}' on Database '{1}' -----", templateName,
				                        syncConnection.DisplayDatabaseName);

				syncConnection.VerifyRuntimeAndSchemaVersionsMatch(true);

				var configuration = syncConnection.ReadScopeConfigurationForTemplate(templateName);

				// Get the list of scopes that are based on this template
				List<string> baseScopes = syncConnection.ReadTemplateScopes(configuration.ConfigurationId);

				trans = syncConnection.DbConnection.BeginTransaction(IsolationLevel.ReadCommitted);

				// Remove the scopes that are based on this template
				foreach (string localScopeName in baseScopes)
				{
					SyncTracer.Info("Removing scope '{0}' based on template '{1}'", localScopeName, templateName);
					syncConnection.DeleteScopeParametersEntry(localScopeName);
					syncConnection.DeleteScopeEntry(localScopeName);
				}

				DeprovisionConfiguration(configuration);

				// Delete options from SYNC_scope_config table
				syncConnection.DeleteScopeConfigEntry(configuration.ConfigurationId);

				// Delete options from SYNC_scope_template
				syncConnection.DeleteScopeTemplateEntry(templateName);

				if (trans != null)
					trans.Commit();

				SyncTracer.Info("--- END Deprovisioning Template '{0}' on Database '{1}' ---", templateName,
				                        syncConnection.DisplayDatabaseName);
			}
			catch (Exception ex)
			{
				if (trans != null)
					trans.Rollback();

				SyncTracer.Error("Caught exception: {0}", ex);
				throw;
			}
			finally
			{
				CleanConfigurationsCache();
				syncConnection.EndConnection();
			}
		}

		/// <summary>
		/// Deletes the store-wide objects from the database.
		/// </summary>
		public void DeprovisionStore()
		{
			syncConnection.BeginConnection();
			DbTransaction trans = null;
			try
			{
				BuildConfigurationsCache();
				SyncTracer.Info("----- Deprovisioning sync objects on Database '{0}' -----", syncConnection.DisplayDatabaseName);

				syncConnection.VerifyRuntimeAndSchemaVersionsMatch(true);

				trans = syncConnection.DbConnection.BeginTransaction(IsolationLevel.ReadCommitted);

				// A null configuration makes GetUniqueScopeObjects return the objects of every
				// configuration, so all per-table objects are dropped before the store-wide ones.
				DeprovisionConfiguration(null);
				syncConnection.DropStoreObjects();

				if (trans != null)
					trans.Commit();

				SyncTracer.Info("--- END Deprovisioning sync objects on Database '{0}' ---", syncConnection.DisplayDatabaseName);
			}
			catch (Exception ex)
			{
				if (trans != null)
					trans.Rollback();

				SyncTracer.Error("Caught exception: {0}", ex);
				throw;
			}
			finally
			{
				CleanConfigurationsCache();
				syncConnection.EndConnection();
			}
		}

		/// <summary>
		/// Reads Script inside the try block, so the text is captured before the finally block ends
		/// recording. An exception from DeprovisionStore still ends recording and propagates.
		/// </summary>
		public string ScriptDeprovisionStore()
		{
			syncConnection.BeginScriptRecording();
			try
			{
				DeprovisionStore();
				return syncConnection.Script;
			}
			finally
			{
				syncConnection.EndScriptRecording();
			}
		}

		public string ScriptDeprovisionTemplate(string templateName)
		{
			syncConnection.BeginScriptRecording();
			try
			{
				DeprovisionTemplate(templateName);
				return syncConnection.Script;
			}
			finally
			{
				syncConnection.EndScriptRecording();
			}
		}

		public string ScriptDeprovisionScope(string scopeName)
		{
			syncConnection.BeginScriptRecording();
			try
			{
				DeprovisionScope(scopeName);
				return syncConnection.Script;
			}
			finally
			{
				syncConnection.EndScriptRecording();
			}
		}

		/// <summary>
		/// Default factory; derived classes override it to supply their own connection type.
		/// </summary>
		internal virtual SyncConnection CreateSyncConnection(DbConnection connection)
		{
			return new SyncConnection(connection);
		}

		/// <summary>
		/// Drop order is procedures, functions, triggers, tracking tables, then
		/// DropSpecificObjects. Each list is limited to objects no other cached configuration uses,
		/// and a null configuration means every configuration's objects.
		/// </summary>
		protected virtual void DeprovisionConfiguration(SyncProviderScopeConfiguration configuration)
		{
			#region Procedures
			var procedures = GetUniqueScopeObjects(configuration, GetAdapterProcedures);
			foreach (string procedure in procedures)
				syncConnection.DropProcedure(procedure);
			#endregion
			
			#region Functions
			var functions = GetUniqueScopeObjects(configuration, GetAdapterFunctions);
			foreach (string function in functions)
				syncConnection.DropFunction(function);
			#endregion

			#region Triggers
			DropTriggers(configuration);
			#endregion

			#region Tables
			var tables = GetUniqueScopeObjects(configuration, GetAdapterTrakingTables);
			foreach (string table in tables)
				syncConnection.DropTable(table);
			#endregion

			syncConnection.DropSpecificObjects();
		}

		/// <summary>
		/// Virtual, so derived classes can change how triggers are dropped. The default applies the
		/// same uniqueness rule as the other object kinds.
		/// </summary>
		protected virtual void DropTriggers(SyncProviderScopeConfiguration configuration)
		{
			IList<string> triggers = GetUniqueScopeObjects(configuration, GetAdapterTriggers);
			foreach (string trigger in triggers)
				syncConnection.DropTrigger(null, trigger);
		}

		/// <summary>
		/// Must run before any helper that reads allConfigurationsCache.
		/// </summary>
		private void BuildConfigurationsCache()
		{
			allConfigurationsCache = syncConnection.ReadAllConfigurations();
		}

		private void CleanConfigurationsCache()
		{
			allConfigurationsCache = null;
		}
	}
}
