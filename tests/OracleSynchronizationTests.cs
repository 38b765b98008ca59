/*
 * Exercises the Oracle sync provisioning API against a fresh database per test: describing tables
 * and scopes, scripting and applying scope and template provisioning, provisioning one table
 * inside a caller's transaction, deprovisioning, and the commands a provider builds when a session
 * begins. Each test opens its own OracleConnection and builds descriptions through the static
 * helpers at the end of the class. Provision, Template and FromTemplate only construct
 * provisioning objects, so a test can script first and apply later. Exists and Scalar open the
 * shared connection when needed and query the SCOTT schema directly to check what apply and
 * deprovision left behind.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using Devart.Data.Oracle;
using Devart.Data.Oracle.Synchronization;
using Devart.Data.Synchronization;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;
using Xunit;

namespace Backend.Tests
{
  /// <summary>
  /// The Oracle sync provider's jobs, each on a new stand-in data file.
  /// </summary>
  public class OracleSynchronizationTests
  {
    [Fact]
    public void DescribesTablesAndAProvisionedScope()
    {
      using (var c = new OracleConnection(TestData.NewConnectionString()))
      {
        // Columns come back in table order, with bare Oracle type names and no length or
        // precision.
        var dept = OracleSyncDescriptionBuilder.GetDescriptionForTable("DEPT", c);
        Assert.Equal(new[] { "DEPTNO", "DNAME", "LOC" }, dept.Columns.Select(col => col.UnquotedName));
        Assert.Equal(new[] { "NUMBER", "VARCHAR2", "VARCHAR2" }, dept.Columns.Select(col => col.Type));
        Assert.Equal(new[] { "DEPTNO" }, dept.PkColumns.Select(col => col.UnquotedName));
        // Columns[0] is DEPTNO, the primary key column, which reports as not nullable.
        Assert.False(dept.Columns[0].IsNullable);
        // A name with its schema finds the key in that schema.
        Assert.Equal(new[] { "DEPTNO" }, OracleSyncDescriptionBuilder.GetDescriptionForTable("SCOTT.DEPT", c).PkColumns.Select(col => col.UnquotedName));

        // The result keeps the table's column order rather than the list's: asking for LOC, DEPTNO
        // yields DEPTNO, LOC.
        var some = OracleSyncDescriptionBuilder.GetDescriptionForTable("DEPT", new Collection<string> { "LOC", "DEPTNO" }, c);
        Assert.Equal(new[] { "DEPTNO", "LOC" }, some.Columns.Select(col => col.UnquotedName));

        // Assert.Throws matches the exact type, so an unknown table must raise a plain Exception,
        // and its message must name the table.
        Assert.Contains("NO_SUCH", Assert.Throws<Exception>(() => OracleSyncDescriptionBuilder.GetDescriptionForTable("NO_SUCH", c)).Message);

        // The scope is applied first because GetDescriptionForScope reads the description back
        // from the stored configuration.
        Provision(c, "depts", "DEPT").Apply();
        var scope = OracleSyncDescriptionBuilder.GetDescriptionForScope("depts", c);
        Assert.Equal("DEPT", scope.Tables.Single().LocalName);
        Assert.Equal(new[] { "DEPTNO", "DNAME", "LOC" }, scope.Tables[0].Columns.Select(col => col.UnquotedName));
      }
    }

    [Fact]
    public void ProvisionsAndScriptsAScope()
    {
      using (var c = new OracleConnection(TestData.NewConnectionString()))
      {
        var provisioning = Provision(c, "depts", "DEPT");
        // Constructing the provisioning object writes nothing, so the scope does not exist yet.
        Assert.False(provisioning.ScopeExists("depts"));

        string script = provisioning.Script();
        Assert.Contains("CREATE TABLE \"SCOTT\".\"scopeinfo\"", script);
        Assert.Contains("CREATE SEQUENCE \"SCOTT\".\"seq_timestamp\"", script);
        Assert.Contains("CREATE OR REPLACE FUNCTION \"SCOTT\".\"DEPT_selectchanges\"", script);
        Assert.Contains("INSERT INTO \"SCOTT\".\"DEPT_tracking\"", script);
        Assert.False(Exists(c, "Tables", "scopeinfo"));

        provisioning.Apply();
        Assert.True(provisioning.ScopeExists("depts"));
        // Apply seeds the tracking table with one row for each existing DEPT row, so the two
        // counts match.
        Assert.Equal(Scalar(c, "SELECT COUNT(*) FROM DEPT"), Scalar(c, "SELECT COUNT(*) FROM \"DEPT_tracking\""));
        Assert.True(Exists(c, "Sequences", "seq_scopeinfo"));
        Assert.True(Exists(c, "Triggers", "ScopeInfoInsertTrigger"));
        Assert.True(Exists(c, "Procedures", "update_scopeinfo"));
        foreach (string trigger in new[] { "DEPT_on_insert", "DEPT_on_update", "DEPT_on_delete" })
          Assert.True(Exists(c, "Triggers", trigger));
        foreach (string procedure in new[] { "DEPT_insert", "DEPT_update", "DEPT_delete", "DEPT_insertmetadata", "DEPT_updatemetadata", "DEPT_deletemetadata" })
          Assert.True(Exists(c, "Procedures", procedure));
        Assert.True(Exists(c, "Functions", "DEPT_selectchanges"));
        Assert.True(Exists(c, "Functions", "DEPT_selectrow"));
        // The stored scope status and the schema version string are checked as literal values.
        Assert.Equal("C", Scalar(c, "SELECT scope_status FROM \"scopeconfig\""));
        Assert.Equal("2.1", Scalar(c, "SELECT schema_major_version || '.' || schema_minor_version FROM \"schemainfo\"").ToString());
      }
    }

    [Fact]
    public void StoresAConfigurationOf4000CharactersOrMoreAsAClob()
    {
      using (var c = new OracleConnection(TestData.NewConnectionString()))
      {
        // Builds WIDE with ID plus C1 to C50, 51 columns in all, so the serialized scope
        // configuration reaches at least 4000 characters; Scalar simply runs the DDL and its
        // result is ignored.
        Scalar(c, "CREATE TABLE WIDE (ID NUMBER(9) PRIMARY KEY" + string.Concat(Enumerable.Range(1, 50).Select(i => ", C" + i + " VARCHAR2(10)")) + ")");
        Provision(c, "wide", "WIDE").Apply();
        Assert.True(((string)Scalar(c, "SELECT config_data FROM \"scopeconfig\"")).Length >= 4000);
        // The description read back from that long stored configuration still holds all 51
        // columns.
        Assert.Equal(51, OracleSyncDescriptionBuilder.GetDescriptionForScope("wide", c).Tables[0].Columns.Count);
      }
    }

    [Fact]
    public void ProvisionsAScopeFromATemplateWithFilterValues()
    {
      using (var c = new OracleConnection(TestData.NewConnectionString()))
      {
        // A template whose filter parameter already has a value is refused on apply.
        var valued = Template(c, "emp_by_dept");
        valued.Tables[0].FilterParameters[0].Value = 10;
        Assert.Throws<DbProvisioningException>(() => valued.Apply());

        // A new template object, with the parameter declared but given no value, applies.
        Template(c, "emp_by_dept").Apply();

        var noValue = FromTemplate(c, "dept10");
        // A scope from the template must give every template parameter a value; the error names
        // the missing one.
        Assert.Contains("filter_deptno", Assert.Throws<DbProvisioningException>(() => noValue.Apply()).Message);

        var undeclared = FromTemplate(c, "dept10");
        undeclared.Tables[0].FilterParameters["filter_deptno"].Value = 10;
        undeclared.Tables[0].FilterParameters.Add(new OracleParameter("filter_job", OracleDbType.VarChar) { Value = "CLERK" });
        Assert.Contains("filter_job", Assert.Throws<DbProvisioningException>(() => undeclared.Apply()).Message);
        Assert.False(undeclared.ScopeExists("dept10"));

        var scope = FromTemplate(c, "dept10");
        scope.Tables[0].FilterParameters["filter_deptno"].Value = 10;
        scope.Apply();
        Assert.True(scope.ScopeExists("dept10"));
        // The scope's parameter values are stored as text in scope_parameters, keyed by scope
        // name.
        Assert.Contains("filter_deptno", (string)Scalar(c, "SELECT parameter_data FROM \"scope_parameters\" WHERE sync_scope_name = 'dept10'"));
      }
    }

    [Fact]
    public void ATemplateScriptsItsFilterColumnsIntoAnExistingTrackingTable()
    {
      using (var c = new OracleConnection(TestData.NewConnectionString()))
      {
        // Provisioning EMP first makes EMP_tracking exist, so the template must alter it rather
        // than create it.
        Provision(c, "emps", "EMP").Apply();
        var template = Template(c, "emp_by_dept_and_job");
        template.Tables[0].AddFilterColumn("JOB");
        // The stand-in has no UPDATE with a column list, so the statements are read from the script.
        string script = template.Script();
        // The filter columns are appended in one ADD list: DEPTNO from the template helper first,
        // then JOB.
        Assert.Contains("ALTER TABLE \"SCOTT\".\"EMP_tracking\" ADD ( \"DEPTNO\" ", script);
        Assert.Contains(" NULL, \"JOB\" ", script);
      }
    }

    [Fact]
    public void ProvisionsOneTableInATransaction()
    {
      using (var c = new OracleConnection(TestData.NewConnectionString()))
      {
        Provision(c, "depts", "DEPT").Apply();
        // Provisions EMP alone after the depts scope has already created the store.
        var emp = new OracleSyncTableProvisioning(c, OracleSyncDescriptionBuilder.GetDescriptionForTable("EMP", c));

        string script = emp.Script();
        Assert.Contains("CREATE TABLE \"SCOTT\".\"EMP_tracking\"", script);
        Assert.Contains("CREATE OR REPLACE TRIGGER \"EMP_on_insert\"", script);
        Assert.False(Exists(c, "Tables", "EMP_tracking"));

        // The connection must be open to begin a transaction; Apply(transaction) runs in the
        // caller's transaction, so the commit is what makes the objects visible to the checks that
        // follow.
        c.Open();
        using (OracleTransaction transaction = c.BeginTransaction())
        {
          emp.Apply(transaction);
          transaction.Commit();
        }
        Assert.Equal(Scalar(c, "SELECT COUNT(*) FROM EMP"), Scalar(c, "SELECT COUNT(*) FROM \"EMP_tracking\""));
        Assert.True(Exists(c, "Functions", "EMP_selectchanges"));
      }
    }

    [Fact]
    public void DeprovisionsScopesTemplatesAndTheStore()
    {
      using (var c = new OracleConnection(TestData.NewConnectionString()))
      {
        // Both scopes use DEPT, and only "all" uses EMP.
        Provision(c, "depts", "DEPT").Apply();
        Provision(c, "all", "DEPT", "EMP").Apply();
        var deprovisioning = new OracleSyncScopeDeprovisioning(c);

        // Objects of DEPT are still used by depts, so the script for "all" touches only EMP's
        // objects and no name starting with DEPT_ appears.
        string script = deprovisioning.ScriptDeprovisionScope("all");
        Assert.Contains("DROP FUNCTION \"SCOTT\".\"EMP_selectchanges\"", script);
        Assert.DoesNotContain("DEPT_", script);
        Assert.True(Exists(c, "Tables", "EMP_tracking"));

        // After this, EMP's objects are gone, DEPT's remain, and the scopeinfo row read back is
        // depts.
        deprovisioning.DeprovisionScope("all");
        Assert.False(Exists(c, "Tables", "EMP_tracking"));
        Assert.False(Exists(c, "Functions", "EMP_selectchanges"));
        Assert.True(Exists(c, "Tables", "DEPT_tracking"));
        Assert.True(Exists(c, "Triggers", "DEPT_on_insert"));
        Assert.Equal("depts", Scalar(c, "SELECT scope_name FROM \"scopeinfo\""));

        // A scope created from the template, so deprovisioning the template can be seen to take
        // its scopes with it.
        Template(c, "emp_by_dept").Apply();
        var scope = FromTemplate(c, "dept10");
        scope.Tables[0].FilterParameters["filter_deptno"].Value = 10;
        scope.Apply();
        Assert.Contains("DROP TABLE \"SCOTT\".\"EMP_tracking\"", deprovisioning.ScriptDeprovisionTemplate("emp_by_dept"));
        Assert.True(scope.ScopeExists("dept10"));
        // Dropping the template also drops the dept10 scope, EMP's tracking table and every row of
        // scope_templates.
        deprovisioning.DeprovisionTemplate("emp_by_dept");
        Assert.False(scope.ScopeExists("dept10"));
        Assert.False(Exists(c, "Tables", "EMP_tracking"));
        Assert.Equal(0m, Convert.ToDecimal(Scalar(c, "SELECT COUNT(*) FROM \"scope_templates\"")));

        // Deprovisioning the store drops the shared tables, sequences and procedures and even
        // DEPT_tracking, which the remaining depts scope still uses.
        script = deprovisioning.ScriptDeprovisionStore();
        Assert.Contains("DROP TABLE \"SCOTT\".\"scopeinfo\"", script);
        Assert.Contains("DROP SEQUENCE \"SCOTT\".\"seq_timestamp\"", script);
        Assert.True(Exists(c, "Tables", "scopeinfo"));
        deprovisioning.DeprovisionStore();
        foreach (string table in new[] { "scopeinfo", "schemainfo", "scopeconfig", "scope_parameters", "scope_templates", "DEPT_tracking" })
          Assert.False(Exists(c, "Tables", table));
        Assert.False(Exists(c, "Sequences", "seq_timestamp"));
        Assert.False(Exists(c, "Procedures", "get_newtimestamp"));
      }
    }

    [Fact]
    public void BeginsAProviderSession()
    {
      using (var c = new OracleConnection(TestData.NewConnectionString()))
      {
        Provision(c, "depts", "DEPT").Apply();
        Template(c, "emp_by_dept").Apply();
        var scope = FromTemplate(c, "dept10");
        scope.Tables[0].FilterParameters["filter_deptno"].Value = 10;
        scope.Apply();

        // BeginSession builds one adapter per scope table from the stored configuration.
        var provider = new OracleSyncProvider("depts", c);
        provider.BeginSession(SyncProviderPosition.Local, new SyncSessionContext());
        DbSyncAdapter adapter = provider.SyncAdapters.Single();
        // Parameters are named p_ plus the lower-case column name, and SourceColumn holds that
        // lower-case name; each command's parameter list is checked in order.
        Assert.Equal("\"DEPT\"", adapter.TableName);
        Assert.Equal(new[] { "DEPTNO" }, adapter.RowIdColumns);
        Assert.Equal(new[] { "p_deptno", "p_dname", "p_loc", "sync_row_count" }, Names(adapter.InsertCommand));
        Assert.Equal("deptno", ((IDataParameter)adapter.InsertCommand.Parameters["p_deptno"]).SourceColumn);
        Assert.Equal(new[] { "sync_min_timestamp", "sync_scope_local_id", "sync_scope_restore_count", "sync_metadata_only", "sync_initialize" }, Names(adapter.SelectIncrementalChangesCommand));
        Assert.Equal(new[] { "p_deptno", "sync_scope_local_id", "sync_scope_restore_count" }, Names(adapter.SelectRowCommand));
        Assert.Equal(new[] { "p_deptno", "p_dname", "p_loc", "sync_min_timestamp", "sync_force_write", "sync_row_count" }, Names(adapter.UpdateCommand));
        Assert.Equal(new[] { "p_deptno", "sync_min_timestamp", "sync_force_write", "sync_row_count" }, Names(adapter.DeleteCommand));
        Assert.Contains("sync_create_peer_timestamp", Names(adapter.InsertMetadataCommand));
        Assert.Contains("sync_check_concurrency", Names(adapter.UpdateMetadataCommand));
        Assert.Equal(new[] { "p_deptno", "sync_row_timestamp", "sync_check_concurrency", "sync_row_count" }, Names(adapter.DeleteMetadataCommand));
        foreach (IDbCommand command in new[] { adapter.SelectIncrementalChangesCommand, adapter.SelectRowCommand, adapter.InsertCommand, adapter.UpdateCommand,
          adapter.DeleteCommand, adapter.InsertMetadataCommand, adapter.UpdateMetadataCommand, adapter.DeleteMetadataCommand })
          Assert.Equal(CommandType.StoredProcedure, command.CommandType);
        Assert.Equal("\"SCOTT\".\"DEPT_selectchanges\"", adapter.SelectIncrementalChangesCommand.CommandText);

        // The scope info query binds the scope name as :sync_scope_name against the
        // schema-qualified scopeinfo table.
        Assert.Contains("FROM \"SCOTT\".\"scopeinfo\" WHERE scope_name = :sync_scope_name", provider.SelectScopeInfoCommand.CommandText);
        Assert.Equal(new[] { "sync_scope_name" }, Names(provider.SelectScopeInfoCommand));
        Assert.Contains("sync_scope_knowledge", Names(provider.UpdateScopeInfoCommand));
        Assert.Equal(new[] { "sync_new_timestamp" }, Names(provider.SelectNewTimestampCommand));

        // A scope from a template gets its filter parameter on the select-changes command, with
        // the value 10 stored when it was applied.
        var filtered = new OracleSyncProvider("dept10", c);
        filtered.BeginSession(SyncProviderPosition.Local, new SyncSessionContext());
        IDbCommand selectChanges = filtered.SyncAdapters.Single().SelectIncrementalChangesCommand;
        Assert.Equal(10, Convert.ToInt32(((IDataParameter)selectChanges.Parameters["filter_deptno"]).Value));
      }
    }

    /// <summary>
    /// Describes each named table on the connection and wraps the scope in an unapplied
    /// provisioning object.
    /// </summary>
    static OracleSyncScopeProvisioning Provision(OracleConnection c, string scopeName, params string[] tables)
    {
      var scope = new DbSyncScopeDescription(scopeName);
      foreach (string table in tables)
        scope.Tables.Add(OracleSyncDescriptionBuilder.GetDescriptionForTable(table, c));
      return new OracleSyncScopeProvisioning(c, scope);
    }

    // A template on EMP filtered by department.
    static OracleSyncScopeProvisioning Template(OracleConnection c, string templateName)
    {
      var scope = new DbSyncScopeDescription(templateName);
      scope.Tables.Add(OracleSyncDescriptionBuilder.GetDescriptionForTable("EMP", c));
      // Provisioned as a template: filter parameters are declared here, and scopes made from it
      // supply their values later.
      var template = new OracleSyncScopeProvisioning(c, scope, SyncScopeProvisioningType.Template);
      template.Tables[0].AddFilterColumn("DEPTNO");
      // The clause refers to the parameter by the same name filter_deptno under which it is added
      // on the next line.
      template.Tables[0].FilterClause = "m.\"DEPTNO\" = filter_deptno";
      template.Tables[0].FilterParameters.Add(new OracleParameter("filter_deptno", OracleDbType.Number));
      return template;
    }

    static OracleSyncScopeProvisioning FromTemplate(OracleConnection c, string scopeName)
    {
      // Starts from no description; PopulateFromTemplate copies tables and filter parameters from
      // emp_by_dept, which must already be applied.
      var scope = new OracleSyncScopeProvisioning(c, SyncScopeProvisioningType.Scope);
      scope.PopulateFromTemplate(scopeName, "emp_by_dept");
      return scope;
    }

    /// <summary>
    /// Parameter names in the command's own order, so tests can compare whole sequences.
    /// </summary>
    static string[] Names(IDbCommand command)
    {
      return command.Parameters.Cast<IDataParameter>().Select(p => p.ParameterName).ToArray();
    }

    /// <summary>
    /// Opens the connection when needed and checks a schema collection for an object owned by SCOTT
    /// with the given name.
    /// </summary>
    static bool Exists(OracleConnection c, string collection, string name)
    {
      if (c.State != ConnectionState.Open)
        c.Open();
      // Procedures are restricted by owner, package and name.
      return c.GetSchema(collection, collection == "Procedures" ? new[] { "SCOTT", null, name } : new[] { "SCOTT", name }).Rows.Count > 0;
    }

    /// <summary>
    /// ExecuteScalar gives the first column of the first row, or runs a statement such as DDL whose
    /// result is not used.
    /// </summary>
    static object Scalar(OracleConnection c, string sql)
    {
      if (c.State != ConnectionState.Open)
        c.Open();
      using (var command = new OracleCommand(sql, c))
        return command.ExecuteScalar();
    }
  }
}
