/*
 * Works on one open connection for its whole run, until the using block disposes it. The DEPT
 * description read from the database becomes the depts scope, whose script is printed and then
 * applied. After BeginSession, each of the provider's adapters is listed with the text and
 * parameter names of each command. The scope and then the store are removed, the reverse of their
 * creation.
 */
using System;
using System.Data;
using System.IO;
using Devart.Data.Oracle;
using Devart.Data.Oracle.Synchronization;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;

namespace OracleSyncExample
{
  /// <summary>
  /// The host's part for the Oracle sync provider: describe a table, provision a scope on it, start
  /// a session, then deprovision the scope and the store. The data file is the first argument, or a
  /// new one in the temp folder.
  /// </summary>
  static class Program
  {
    static void Main(string[] args)
    {
      // The "N" format gives 32 hex digits without hyphens, so each run without an argument gets a
      // fresh file name.
      string file = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "oraclesync-" + Guid.NewGuid().ToString("N") + ".db");
      using (var connection = new OracleConnection("User Id=scott;Password=tiger;Server=" + file))
      {
        connection.Open();

        DbSyncTableDescription dept = OracleSyncDescriptionBuilder.GetDescriptionForTable("DEPT", connection);
        Console.WriteLine("-- DEPT");
        foreach (DbSyncColumnDescription column in dept.Columns)
          Console.WriteLine("{0} {1}{2}", column.UnquotedName, column.Type, column.IsPrimaryKey ? " primary key" : "");

        var scope = new DbSyncScopeDescription("depts");
        scope.Tables.Add(dept);
        var provisioning = new OracleSyncScopeProvisioning(connection, scope);
        Console.WriteLine("-- provisioning script");
        Console.WriteLine(provisioning.Script());
        provisioning.Apply();

        var provider = new OracleSyncProvider("depts", connection);
        provider.BeginSession(SyncProviderPosition.Local, new SyncSessionContext());
        foreach (DbSyncAdapter adapter in provider.SyncAdapters)
        {
          Console.WriteLine("-- adapter {0}", adapter.TableName);
          foreach (IDbCommand command in new[] { adapter.SelectIncrementalChangesCommand, adapter.SelectRowCommand, adapter.InsertCommand,
            adapter.UpdateCommand, adapter.DeleteCommand, adapter.InsertMetadataCommand, adapter.UpdateMetadataCommand, adapter.DeleteMetadataCommand })
          {
            Console.Write(command.CommandText + "(");
            // Parameter names are joined by ", " from the second one on. For example, two
            // parameters print as the command text followed by "(first, second)".
            for (int i = 0; i < command.Parameters.Count; i++)
              Console.Write((i > 0 ? ", " : "") + ((IDataParameter)command.Parameters[i]).ParameterName);
            Console.WriteLine(")");
          }
        }

        var deprovisioning = new OracleSyncScopeDeprovisioning(connection);
        // The scope is deprovisioned before the store, which the scope was provisioned into.
        deprovisioning.DeprovisionScope("depts");
        deprovisioning.DeprovisionStore();
        Console.WriteLine("-- scope and store deprovisioned");
      }
    }
  }
}
