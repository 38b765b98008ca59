/*
 * Tests Oracle sync provisioning: a scope configuration surviving a serialize/deserialize round
 * trip, the names generated for tracking objects, version checks against the scope tables, each
 * creation option, the rules for filter parameter values, and refusal while a scope is
 * mid-provisioning. Each test opens its own connection on a fresh connection string from TestData,
 * so no database state carries over between tests. The Execute helper runs raw SQL with positional
 * values to put the database into a given state before the provisioning API is called. FilteredEmp
 * builds a scope over EMP filtered on DEPTNO, with the filter value chosen by each caller.
 */
using System;
using System.Data;
using System.Linq;
using Devart.Data.Oracle;
using Devart.Data.Oracle.Synchronization;
using Devart.Data.Synchronization;
using Microsoft.Synchronization.Data;
using Xunit;

namespace Backend.Tests
{
  public class SynchronizationTests
  {
    [Fact]
    public void ScopeConfigurationReadsBackWithColumnsAndFilterParameters()
    {
      // The filter clause refers to dept_no, the name of the first filter parameter added below.
      var adapter = new SyncProviderAdapterConfiguration { TableName = "\"EMP\"", GlobalTableName = "EMP", TrackingTableName = "\"SCOTT\".\"EMP_tracking\"", FilterClause = "t.\"DEPTNO\" = dept_no" };
      adapter.Columns.Add(new DbSyncColumnDescription { UnquotedName = "EMPNO", Type = "NUMBER", Size = "0", Precision = 4, IsPrimaryKey = true });
      adapter.Columns.Add(new DbSyncColumnDescription { UnquotedName = "DEPTNO", Type = "NUMBER", Size = "0", Precision = 2, IsNullable = true });
      adapter.FilterColumns.Add("DEPTNO");
      adapter.FilterParameters.Add(new SyncProviderFilterParameter { ParameterName = "dept_no", Value = 20 });
      adapter.FilterParameters.Add(new SyncProviderFilterParameter { ParameterName = "job", Value = "CLERK" });
      // DBNull.Value is included so the round trip is checked to return a database null as
      // DBNull.Value.
      adapter.FilterParameters.Add(new SyncProviderFilterParameter { ParameterName = "mgr", Value = DBNull.Value });
      var config = new SyncProviderScopeConfiguration { IsTemplate = true };
      config.AdapterConfigurations.Add(adapter);

      // Only the deserialized object is compared, so the test does not depend on the serialized
      // format.
      var back = SyncUtils.DeserializeObject<SyncProviderScopeConfiguration>(SyncUtils.SerializeObject(config));

      Assert.True(back.IsTemplate);
      var a = Assert.Single(back.AdapterConfigurations);
      Assert.Equal(new[] { "\"EMP\"", "EMP", "\"SCOTT\".\"EMP_tracking\"", "t.\"DEPTNO\" = dept_no" }, new[] { a.TableName, a.GlobalTableName, a.TrackingTableName, a.FilterClause });
      // Each column is flattened to "name type size precision nullable primarykey"; for EMPNO,
      // IsNullable was never set and must come back False, while IsPrimaryKey comes back True.
      Assert.Equal("EMPNO NUMBER 0 4 False True|DEPTNO NUMBER 0 2 True False",
        string.Join("|", a.Columns.Select(c => string.Join(" ", c.UnquotedName, c.Type, c.Size, c.Precision, c.IsNullable, c.IsPrimaryKey))));
      Assert.Equal(new[] { "DEPTNO" }, a.FilterColumns);
      // Values are compared with Equals, so 20 must come back as an int, not as another numeric
      // type.
      Assert.Equal(new object[] { 20, "CLERK", DBNull.Value }, a.FilterParameters.Select(p => p.Value));
      // Parameter order must be kept as added.
      Assert.Equal(new[] { "dept_no", "job", "mgr" }, a.FilterParameters.Select(p => p.ParameterName));
    }

    [Fact]
    public void LongTableNamesAreCutToTheNameLimit()
    {
      using (var connection = new OracleConnection(TestData.NewConnectionString()))
      {
        // Builds a one-column table description for a given name and returns the object names
        // provisioning would use for it.
        Func<string, SyncProviderAdapterConfiguration> names = tableName =>
        {
          var table = new DbSyncTableDescription(tableName);
          table.Columns.Add(new DbSyncColumnDescription { UnquotedName = "ID", Type = "NUMBER", IsPrimaryKey = true });
          return new OracleSyncTableProvisioning(connection, table).GetAdapterConfig();
        };
        // A short name keeps the schema-qualified "_tracking" form unchanged.
        Assert.Equal("\"SCOTT\".\"DEPT_tracking\"", names("DEPT").TrackingTableName);

        // The base name has 29 characters; adding "_tracking" would give 38, over the 30-character
        // limit.
        var first = names("EMPLOYEE_ASSIGNMENT_HISTORY_A");
        foreach (string name in new[] { first.TrackingTableName, first.InsertTriggerName, first.InsertMetadataProcName })
        {
          // Takes the text after the last dot and strips the quotes, leaving the bare object name
          // that the limit applies to.
          string unquoted = name.Split('.').Last().Trim('"');
          Assert.Equal(30, unquoted.Length);
          // The name's start and its suffix are both kept, so the cut falls in the middle of the
          // table name.
          Assert.StartsWith("EMPL", unquoted);
        }
        Assert.EndsWith("_tracking\"", first.TrackingTableName);
        Assert.EndsWith("_insertmetadata\"", first.InsertMetadataProcName);
        // The two names differ only in their last character, which the cut removes, yet the
        // tracking names must still differ.
        Assert.NotEqual(first.TrackingTableName, names("EMPLOYEE_ASSIGNMENT_HISTORY_B").TrackingTableName);
      }
    }

    [Fact]
    public void VersionCheckRefusesUnprovisionedOlderAndOtherLayouts()
    {
      using (var connection = new OracleConnection(TestData.NewConnectionString()))
      {
        // The same description call is repeated after each change to the database.
        Func<DbSyncScopeDescription> describe = () => OracleSyncDescriptionBuilder.GetDescriptionForScope("emp", connection);
        // A fresh database has no scope tables at all.
        Assert.Throws<DbNotProvisionedException>(describe);

        // A scopeinfo table without a scope_name column is reported as a provisioning error, not a
        // version mismatch.
        Execute(connection, "CREATE TABLE \"scopeinfo\" (scope_id VARCHAR2(100))");
        Assert.Throws<DbProvisioningException>(describe);
        Execute(connection, "DROP TABLE \"scopeinfo\"");
        // With both columns present, the layout is read as schema version 2.0, and the error names
        // that version.
        Execute(connection, "CREATE TABLE \"scopeinfo\" (scope_id VARCHAR2(100), scope_name VARCHAR2(100))");
        Assert.Contains("schema version (2.0)", Assert.Throws<DbVersionException>(describe).Message);

        // A schemainfo table recording version 3.0 changes the error to a runtime mismatch against
        // 3.0.
        Execute(connection, "CREATE TABLE \"schemainfo\" (schema_major_version NUMBER(10), schema_minor_version NUMBER(10), schema_extended_info VARCHAR2(100))");
        Execute(connection, "INSERT INTO \"schemainfo\" VALUES (:p0, :p1, :p2)", 3, 0, "");
        Assert.Contains("runtime version (2.1) does not match the provisioned schema version (3.0)", Assert.Throws<DbVersionException>(describe).Message);

        // Scripting stops at the same check and leaves the connection as it found it.
        var scope = new DbSyncScopeDescription("emp");
        scope.Tables.Add(OracleSyncDescriptionBuilder.GetDescriptionForTable("EMP", connection));
        // The connection is closed first, so the state check afterwards shows that Script does not
        // leave it open when the version check fails.
        connection.Close();
        Assert.Throws<DbVersionException>(() => new OracleSyncScopeProvisioning(connection, scope).Script());
        Assert.Equal(ConnectionState.Closed, connection.State);
      }
    }

    [Fact]
    public void TableProvisioningCreatesEachObjectByItsOption()
    {
      using (var connection = new OracleConnection(TestData.NewConnectionString()))
      {
        // The copy has DEPT's columns under a table name that does not exist in the database.
        var dept = OracleSyncDescriptionBuilder.GetDescriptionForTable("DEPT", connection);
        var copy = new DbSyncTableDescription("DEPT_COPY");
        foreach (var column in dept.Columns)
          copy.Columns.Add(column);

        Func<DbSyncTableDescription, Action<OracleSyncTableProvisioning>, string> script = (table, options) =>
        {
          var provisioning = new OracleSyncTableProvisioning(connection, table);
          // Everything except the base table is skipped by default, so each script holds only what
          // the option under test adds.
          provisioning.CreateTrackingTable = provisioning.CreateTriggers = provisioning.CreateProcedures = DbSyncCreationOption.Skip;
          options(provisioning);
          return provisioning.Script();
        };

        // The base table: CreateOrUseExisting creates only a missing one, UseExisting and Skip never.
        Assert.Equal("", script(dept, p => { }));
        Assert.Contains("\"DEPT_COPY\"", script(copy, p => { }));
        Assert.Equal("", script(copy, p => p.CreateTable = DbSyncCreationOption.UseExisting));
        Assert.Equal("", script(copy, p => p.CreateTable = DbSyncCreationOption.Skip));

        // The tracking table is filled from the base table only when created and asked to.
        string tracking = script(dept, p => p.CreateTrackingTable = DbSyncCreationOption.CreateOrUseExisting);
        Assert.Contains("\"SCOTT\".\"DEPT_tracking\"", tracking);
        Assert.Contains("INSERT INTO \"SCOTT\".\"DEPT_tracking\"", tracking);
        // Create with population skipped yields no insert statement.
        Assert.DoesNotContain("INSERT INTO", script(dept, p => { p.CreateTrackingTable = DbSyncCreationOption.Create; p.PopulateTrackingTable = DbSyncCreationOption.Skip; }));

        // Triggers and procedures follow their own options.
        string triggers = script(dept, p => { p.CreateTriggers = DbSyncCreationOption.CreateOrUseExisting; p.CreateProcedures = DbSyncCreationOption.UseExisting; });
        Assert.Contains("\"DEPT_on_delete\"", triggers);
        Assert.DoesNotContain("DEPT_deletemetadata", triggers);
        string procedures = script(dept, p => p.CreateProcedures = DbSyncCreationOption.Create);
        Assert.Contains("\"SCOTT\".\"DEPT_deletemetadata\"", procedures);
        Assert.DoesNotContain("DEPT_on_delete", procedures);
      }
    }

    [Fact]
    public void FilterParametersHaveValuesOnlyInScopesFromTemplates()
    {
      using (var connection = new OracleConnection(TestData.NewConnectionString()))
      {
        var template = FilteredEmp(connection, "emp_by_dept", SyncScopeProvisioningType.Template, 20);
        // A template that carries a filter value of 20 is refused.
        Assert.Contains("Template definitions are not allowed to have values", Assert.Throws<DbProvisioningException>(() => template.Apply()).Message);

        var scope = FilteredEmp(connection, "emp_scope", SyncScopeProvisioningType.Scope, 20);
        // A plain scope may not carry filter parameters at all.
        Assert.Contains("Scopes not created from a template cannot have FilterParameters", Assert.Throws<DbProvisioningException>(() => scope.Apply()).Message);

        // A template without a value is applied first so that PopulateFromTemplate can find it.
        FilteredEmp(connection, "emp_by_dept", SyncScopeProvisioningType.Template, null).Apply();
        var fromTemplate = new OracleSyncScopeProvisioning(connection, SyncScopeProvisioningType.Scope);
        fromTemplate.PopulateFromTemplate("emp_20", "emp_by_dept");
        // The scope built from the template never sets dept_no, so Apply refuses it.
        Assert.Contains("must define values for each of the FilterParameters", Assert.Throws<DbProvisioningException>(() => fromTemplate.Apply()).Message);
        // The refused Apply left no "emp_20" scope behind.
        Assert.False(fromTemplate.ScopeExists("emp_20"));
      }
    }

    [Fact]
    public void ApplyIsRefusedWhileTheSameScopeIsBeingProvisioned()
    {
      using (var connection = new OracleConnection(TestData.NewConnectionString()))
      {
        Func<OracleSyncScopeProvisioning> depts = () =>
        {
          var description = new DbSyncScopeDescription("depts");
          description.Tables.Add(OracleSyncDescriptionBuilder.GetDescriptionForTable("DEPT", connection));
          return new OracleSyncScopeProvisioning(connection, description);
        };
        // The first Apply succeeds and creates the scopeconfig table.
        depts().Apply();
        // Marks every scope row with status 'P', which Apply reads as provisioning in progress.
        Execute(connection, "UPDATE \"scopeconfig\" SET scope_status = 'P'");
        Assert.Contains("currently being provisioned", Assert.Throws<DbProvisioningException>(() => depts().Apply()).Message);
      }
    }

    /// <summary>
    /// deptno becomes the filter parameter's value; passing null leaves it without one, as a
    /// template requires.
    /// </summary>
    static OracleSyncScopeProvisioning FilteredEmp(OracleConnection connection, string name, SyncScopeProvisioningType type, object deptno)
    {
      var description = new DbSyncScopeDescription(name);
      description.Tables.Add(OracleSyncDescriptionBuilder.GetDescriptionForTable("EMP", connection));
      var provisioning = new OracleSyncScopeProvisioning(connection, description, type);
      provisioning.Tables[0].AddFilterColumn("DEPTNO");
      provisioning.Tables[0].FilterClause = "t.\"DEPTNO\" = dept_no";
      provisioning.Tables[0].FilterParameters.Add(new OracleParameter("dept_no", OracleDbType.Number) { Value = deptno });
      return provisioning;
    }

    /// <summary>
    /// Opens the connection only if needed and leaves it open afterwards, so a test that needs it
    /// closed must close it itself.
    /// </summary>
    static void Execute(OracleConnection connection, string sql, params object[] values)
    {
      if (connection.State != ConnectionState.Open)
        connection.Open();
      using (var command = connection.CreateCommand())
      {
        command.CommandText = sql;
        for (int i = 0; i < values.Length; i++)
        {
          var parameter = command.CreateParameter();
          // Parameters are named p0, p1 and so on, matching the :p0-style placeholders in the SQL.
          parameter.ParameterName = "p" + i;
          parameter.Value = values[i];
          command.Parameters.Add(parameter);
        }
        command.ExecuteNonQuery();
      }
    }
  }
}
