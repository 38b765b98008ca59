using Microsoft.Synchronization.Data;
using Devart.Data.Synchronization;

namespace Devart.Data.Oracle.Synchronization
{
  /// <summary>
  /// Enables automatic creation of common synchronization metadata.
  /// </summary>
  public class OracleSyncDescriptionBuilder
  {
    /// <summary>
    /// Returns a set of metadata for the scope that is based on the actual database schema.    
    /// </summary>
    /// <param name="scopeName">The data for the scope name.</param>
    /// <param name="connection">The connection to Oracle underliyng database.</param>
    /// <returns>Returns a <see cref="DbSyncScopeDescription"/> object that contains the metadata that describes scope columns.</returns>
    public static DbSyncScopeDescription GetDescriptionForScope(string scopeName, OracleConnection connection)
    {
      // Empty prefix and schema are passed so the base builder uses its defaults; the connection
      // is wrapped so schema queries use the Oracle-specific rules.
      return SyncDescriptionBuilder.GetDescriptionForScope(new OracleSyncConnection(connection), string.Empty, string.Empty, scopeName);
    }

    /// <summary>
    /// Returns a set of metadata for the scope that is based on the actual database schema. 
    /// </summary>
    /// <param name="scopeName">The data for the scope name.</param>
    /// <param name="objectPrefix">The prefix for the tracking table. </param>
    /// <param name="connection">The connection to Oracle underlying database.</param>
    /// <returns>Returns a <see cref="DbSyncScopeDescription"/> object that contains the metadata that describes scope columns.</returns>
    public static DbSyncScopeDescription GetDescriptionForScope(string scopeName, string objectPrefix, OracleConnection connection)
    {
      // Only the tracking-object prefix is given; the schema stays empty, so the base builder
      // falls back to its default schema.
      return SyncDescriptionBuilder.GetDescriptionForScope(new OracleSyncConnection(connection), objectPrefix, string.Empty, scopeName);
    }

    /// <summary>
    /// Returns a set of metadata for the scope that is based on the actual database schema.
    /// </summary>
    /// <param name="scopeName">The data for the scope name.</param>
    /// <param name="objectPrefix">The prefix for the tracking table.</param>
    /// <param name="objectSchema">The default schema for the stored objects.</param>
    /// <param name="connection">The connection to Oracle underlying database.</param>
    /// <returns>Returns a <see cref="DbSyncScopeDescription"/> object that contains the metadata that describes scope columns.</returns>
    public static DbSyncScopeDescription GetDescriptionForScope(string scopeName, string objectPrefix, string objectSchema, OracleConnection connection)
    {
      // Note the argument order differs from this method's own: the base call takes the connection
      // first and the scope name last.
      return SyncDescriptionBuilder.GetDescriptionForScope(new OracleSyncConnection(connection), objectPrefix, objectSchema, scopeName);
    }

    /// <summary>
    /// Returns a set of metadata for the given table that is defined in the database.
    /// </summary>
    /// <param name="tableName">The data for tables name.</param>
    /// <param name="connection">The connection to Oracle underlying database.</param>
    /// <returns>Returns a <see cref="DbSyncTableDescription"/> objects that contains the metadata that describes table columns.</returns>
    public static DbSyncTableDescription GetDescriptionForTable(string tableName, OracleConnection connection)
    {
      // The connection is wrapped on every call, so no state is shared between description
      // requests.
      return SyncDescriptionBuilder.GetDescriptionForTable(new OracleSyncConnection(connection), tableName);
    }

    /// <summary>
    /// Returns a set of metadata for the given table that is defined in the database. 
    /// You can specify explicitly the table columns.
    /// </summary>
    /// <param name="tableName">The data for tables name.</param>
    /// <param name="columnNames">Returns a all columns of the table if the parameter is null or default; otherwise, returns the specified columns of the table.</param>
    /// <param name="connection">The connection to Oracle underlying database.</param>
    /// <returns>Returns a <see cref="DbSyncTableDescription"/> objects that contains the metadata that describes table columns.</returns>
    public static DbSyncTableDescription GetDescriptionForTable(string tableName, System.Collections.ObjectModel.Collection<string> columnNames, OracleConnection connection)
    {
      // A null column list means all columns of the table; otherwise only the named columns are
      // described.
      return SyncDescriptionBuilder.GetDescriptionForTable(new OracleSyncConnection(connection), tableName, columnNames);
    }
  }
}
