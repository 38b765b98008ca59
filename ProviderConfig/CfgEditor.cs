/*
 * Registers or removes ADO.NET provider factory entries and ASP.NET membership, profile and role
 * providers in machine.config, driven by command-line arguments from a setup custom action. Main
 * parses the command, product name and install directory, and ApplyConfig picks the product
 * branch. That branch loads the product assemblies to get their full names, then calls EditConfig
 * and EditConfigWebProviders. Each of those edits the default machine configuration and then, when
 * its path contains a Framework64 folder, the matching 32-bit Framework one. The edits work on raw
 * section XML: GetProviderNode parses a section, AddNodeToSection adds or removes one keyed
 * element, and ReplaceSection or AddSection splice the result back before the configuration is
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Configuration;
using System.Reflection;
using System.Xml;
using System.Globalization;
using System.IO;
using Devart.Common.Setup;

namespace ProviderConfig
{
  class CfgEditor
  {
    /// <summary>
    /// Subfolder of the install directory that holds the second Web assembly, whose providers are
    /// registered through the extended (isWeb40) templates.
    /// </summary>
    private static string net4WebFolder = "NET4";

    /// <summary>
    /// When true, ApplyConfig also handles the Web assembly under net4WebFolder for the products
    /// that have that step, on both install and uninstall.
    /// </summary>
    private static bool net40 = true;

    /// <summary>
    /// Product names accepted as the second argument; ApplyConfig tests them in order with
    /// CompareInvariant, and a name matching none of them raises NotSupportedException.
    /// </summary>
    public static string PROV_PGSQL = "dotConnect for PostgreSQL";
    public static string PROV_MYSQL = "dotConnect for MySQL";
    public static string PROV_ORASQL = "dotConnect for Oracle";
    public static string PROV_SQLDIRECT = "dotConnect for SQL Server";
    public static string PROV_SQLITE = "dotConnect for SQLite";
    public static string PROV_SF = "dotConnect for Salesforce";
    public static string PROV_UNIDIRECT = "dotConnect Universal";
    public static string PROV_DB2 = "dotConnect for DB2";
    /// <summary>
    /// Selects the generic branch, which builds the assembly, namespace and factory class names
    /// from the optional arguments instead of a fixed product, and registers no web providers.
    /// </summary>
    public static string PROV_CUSTOM = "custom";

    /// <summary>
    /// Invariant names written to the invariant attribute of DbProviderFactories entries and used
    /// as the key for finding them again; they also become providerName of the {prefix}Services
    /// connection string.
    /// </summary>
    public static string INV_PGSQL = "Devart.Data.PostgreSql";
    public static string INV_MYSQL = "Devart.Data.MySql";
    public static string INV_ORASQL = "Devart.Data.Oracle";
    public static string INV_SQLDIRECT = "Devart.Data.SqlServer";
    public static string INV_SQLITE = "Devart.Data.SQLite";
    public static string INV_SF = "Devart.Data.Salesforce";
    public static string INV_UNIDIRECT = "Devart.Data.Universal";
    public static string INV_DB2 = "Devart.Data.DB2";

    /// <summary>
    /// Commands given as the first argument: /I installs and /U uninstalls. AddNodeToSection throws
    /// on anything else, while the connection-string step simply does nothing for it.
    /// </summary>
    public static string CMD_INSTALL = "/I";
    public static string CMD_UNINSTALL = "/U";

    /// <summary>
    /// Placeholder stored as the connection string of each {prefix}Services entry; removal builds
    /// an entry with this same text before looking it up.
    /// </summary>
    private static string DEFAULT_CONNECTION_STRING = "Specify the connection string either in machine.config or web.config";

    /// <summary>
    /// Registration templates for a providers list: {0} is the class prefix, {1} the Web assembly
    /// full name, {2} the product name and {3} the namespace part. With PgSql and PostgreSql the
    /// membership entry is named AspNetPgSqlMembershipProvider, with type
    /// Devart.Data.PostgreSql.Web.Providers.PgSqlMembershipProvider.
    /// </summary>
    public static string REG_MEMBERSHIP = @"<add name=""AspNet{0}MembershipProvider"" type=""Devart.Data.{3}.Web.Providers.{0}MembershipProvider, {1}""
          description=""{2} membership provider""
          connectionStringName=""{0}Services""
          enablePasswordRetrieval=""false""
          enablePasswordReset=""true""
          requiresQuestionAndAnswer=""true"" 
          requiresUniqueEmail=""false""  
          maxInvalidPasswordAttempts=""5"" 
          minRequiredPasswordLength=""7"" 
          minRequiredNonalphanumericCharacters=""0"" 
          passwordAttemptWindow=""10"" />";

    public static string REG_PROFILE = @"<add name=""AspNet{0}ProfileProvider"" type=""Devart.Data.{3}.Web.Providers.{0}ProfileProvider, {1}""
          description=""{2} profile provider""
          connectionStringName=""{0}Services"" />";

    public static string REG_ROLE = @"<add name=""AspNet{0}RoleProvider"" type=""Devart.Data.{3}.Web.Providers.{0}RoleProvider, {1}"" 
          description=""{2} role provider""
          connectionStringName=""{0}Services"" />";

    /// <summary>
    /// Extended variants, used only when isWeb40 is true; their names drop the AspNet prefix and
    /// they add user table and column settings.
    /// </summary>
    public static string REG_MEMBERSHIP_EXTENDED = @"<add name=""{0}ExtendedMembershipProvider"" type=""Devart.Data.{3}.Web.Providers.{0}ExtendedMembershipProvider, {1}""
          description=""{2} extended membership provider""
          connectionStringName=""{0}Services""
          useridcolumn=""UserId""
          usernamecolumn=""UserName""
          usertablename=""UserProfile"" />";

    public static string REG_ROLE_EXTENDED = @"<add name=""{0}ExtendedRoleProvider"" type=""Devart.Data.{3}.Web.Providers.{0}ExtendedRoleProvider, {1}"" 
          description=""{2} extended role provider""
          connectionStringName=""{0}Services"" 
          useridcolumn=""UserId""
          usernamecolumn=""UserName"" usertablename=""UserProfile"" />";

    /// <summary>
    /// Errors never escape Main: any exception from parsing or from the configuration edits is
    /// caught and reported through CustomActionUtils.ShowMessage.
    /// </summary>
    private static void Main(string[] args)
    {
      string logFile = null;
      string provName = null;
      string provFileId = null;
      string provNamespaceSuffix = null;
      string provClassPrefix = null;

      try
      {
        // At least the command (/I or /U), the product name and the install dir are required.
        // Arguments 4–7 are optional and default to null, or to a formatted product name; the
        // eighth names the log file.
        if (args.Length < 3)
        {
          throw new NotSupportedException("Config editor needs 3 parameters.");
        }

        string cmd = args[0];
        provName = args[1];
        string instDir = args[2];
        // The log file is the eighth argument, so it can only be given after all the optional
        // ones; with fewer than eight arguments it stays null.
        logFile = args.Length > 7 ? args[7] : null;

        provFileId = args.Length > 3 ? args[3] : null;
        provNamespaceSuffix = args.Length > 4 ? args[4] : null;
        provClassPrefix = args.Length > 5 ? args[5] : null;

        // Without a seventh argument the display name is built from the file id, so "MyDb" gives
        // "dotConnect for MyDb"; with no fourth argument provFileId is null and the result is
        // "dotConnect for ".
        string provShortName = args.Length > 6 ? args[6] : string.Format("dotConnect for {0}", provFileId);

        ApplyConfig(cmd, provName, instDir, provFileId, provNamespaceSuffix, provClassPrefix, provShortName);
      }
      catch (Exception ex)
      {
          // Errors go to the log only when a non-empty product name was given, and only if
          // WriteError reports success.
          bool writeToLog = ((provName != null) && (provName != String.Empty));

          if (writeToLog)
              writeToLog = CustomActionUtils.WriteError(provName, "ProviderConfig", ex);

          // Passes the result of WriteError, or false when there was no product name, together
          // with the log file path.
          CustomActionUtils.ShowMessage("Exception message: " + ex.Message, writeToLog, logFile);
      }
    }

    /// <summary>
    /// Each known product follows one pattern. On install it loads the main assembly from instDir
    /// to get its full name for the factory type, and loads a Web assembly only if its file exists.
    /// On uninstall it passes empty type strings, because removal matches entries by invariant or
    /// provider name alone.
    /// </summary>
    private static void ApplyConfig(string cmd, string provName, string instDir, string provFileId, string provNamespaceSuffix, string provClassPrefix, string provShortName)
    {
      if (CustomActionUtils.CompareInvariant(provName, PROV_SQLITE, true) == 0)
      {
        if (CustomActionUtils.CompareInvariant(cmd, CMD_INSTALL, true) == 0)
        {
          // LoadFrom fails when the main assembly is absent, which ends the install branch before
          // any configuration is changed.
          Assembly ass = Assembly.LoadFrom(Path.Combine(instDir, "Devart.Data.SQLite.dll"));
          EditConfig(cmd, "dotConnect for SQLite", INV_SQLITE, string.Format("Devart.Data.SQLite.SQLiteProviderFactory, {0}", ass.FullName));

          string webDllPath = Path.Combine(instDir, "Devart.Data.SQLite.Web.dll");
          if (File.Exists(webDllPath))
          {
            ass = Assembly.LoadFrom(webDllPath);
            EditConfigWebProviders(cmd, ass.FullName, "dotConnect for SQLite", "SQLite", "SQLite", INV_SQLITE, false);
          }

          // The NET4 Web assembly is registered with isWeb40 true, so it gets the extended
          // membership and role entries rather than the classic three.
          if (net40)
          {
              webDllPath = Path.Combine(instDir, Path.Combine(net4WebFolder, "Devart.Data.SQLite.Web.dll"));
              if (File.Exists(webDllPath))
              {
                  ass = Assembly.LoadFrom(webDllPath);
                  EditConfigWebProviders(cmd, ass.FullName, "dotConnect for SQLite", "SQLite", "SQLite", INV_SQLITE, true);
              }
          }
        }
        else
        {
          // Uninstall does not check which assemblies exist, so it removes both the classic and,
          // while net40 is set, the extended entries.
          EditConfig(cmd, "dotConnect for SQLite", INV_SQLITE, "");
          EditConfigWebProviders(cmd, "", "dotConnect for SQLite", "SQLite", "SQLite", INV_SQLITE, false);
          if (net40)
              EditConfigWebProviders(cmd, "", "dotConnect for SQLite", "SQLite", "SQLite", INV_SQLITE, true);
        }
      }
      else if (CustomActionUtils.CompareInvariant(provName, PROV_MYSQL, true) == 0)
      {
        if (CustomActionUtils.CompareInvariant(cmd, CMD_INSTALL, true) == 0)
        {
          Assembly ass = Assembly.LoadFrom(Path.Combine(instDir, "Devart.Data.MySql.dll"));
          EditConfig(cmd, "dotConnect for MySQL", INV_MYSQL, string.Format("Devart.Data.MySql.MySqlProviderFactory, {0}", ass.FullName));

          string webDllPath = Path.Combine(instDir, "Devart.Data.MySql.Web.dll");
          if (File.Exists(webDllPath))
          {
            ass = Assembly.LoadFrom(webDllPath);
            EditConfigWebProviders(cmd, ass.FullName, "dotConnect for MySQL", "MySql", "MySql", INV_MYSQL, false);
          }

          if (net40)
          {
              webDllPath = Path.Combine(instDir, Path.Combine(net4WebFolder, "Devart.Data.MySql.Web.dll"));
              if (File.Exists(webDllPath))
              {
                  ass = Assembly.LoadFrom(webDllPath);
                  EditConfigWebProviders(cmd, ass.FullName, "dotConnect for MySQL", "MySql", "MySql", INV_MYSQL, true);
              }
          }
        }
        else
        {
          EditConfig(cmd, "dotConnect for MySQL", INV_MYSQL, "");
          EditConfigWebProviders(cmd, "", "dotConnect for MySQL", "MySql", "MySql", INV_MYSQL, false);
          if (net40)
              EditConfigWebProviders(cmd, "", "dotConnect for MySQL", "MySql", "MySql", INV_MYSQL, true);
        }
      }
      else if (CustomActionUtils.CompareInvariant(provName, PROV_PGSQL, true) == 0)
      {
        if (CustomActionUtils.CompareInvariant(cmd, CMD_INSTALL, true) == 0)
        {
          Assembly ass = Assembly.LoadFrom(Path.Combine(instDir, "Devart.Data.PostgreSql.dll"));
          EditConfig(cmd, "dotConnect for PostgreSQL", INV_PGSQL, string.Format("Devart.Data.PostgreSql.PgSqlProviderFactory, {0}", ass.FullName));

          string webDllPath = Path.Combine(instDir, "Devart.Data.PostgreSql.Web.dll");
          if (File.Exists(webDllPath))
          {
            ass = Assembly.LoadFrom(webDllPath);
            // Namespace part PostgreSql and class prefix PgSql differ here, so the templates
            // produce PgSql-prefixed provider names and the connection string name PgSqlServices.
            EditConfigWebProviders(cmd, ass.FullName, "dotConnect for PostgreSQL", "PostgreSql", "PgSql", INV_PGSQL, false);
          }

          if (net40)
          {
              webDllPath = Path.Combine(instDir, Path.Combine(net4WebFolder, "Devart.Data.PostgreSql.Web.dll"));
              if (File.Exists(webDllPath))
              {
                  ass = Assembly.LoadFrom(webDllPath);
                  EditConfigWebProviders(cmd, ass.FullName, "dotConnect for PostgreSQL", "PostgreSql", "PgSql", INV_PGSQL, true);
              }
          }
        }
        else
        {
          EditConfig(cmd, "dotConnect for PostgreSQL", INV_PGSQL, "");
          EditConfigWebProviders(cmd, "", "dotConnect for PostgreSQL", "PostgreSql", "PgSql", INV_PGSQL, false);
          if (net40)
              EditConfigWebProviders(cmd, "", "dotConnect for PostgreSQL", "PostgreSql", "PgSql", INV_PGSQL, true);
        }
      }
      else if (CustomActionUtils.CompareInvariant(provName, PROV_UNIDIRECT, true) == 0)
      {
        // The Universal, SQL Server and Salesforce branches have no NET4 step, so only the classic
        // web providers are registered or removed for them.
        if (CustomActionUtils.CompareInvariant(cmd, CMD_INSTALL, true) == 0)
        {
          Assembly ass = Assembly.LoadFrom(Path.Combine(instDir, "Devart.Data.Universal.dll"));
          EditConfig(cmd, "dotConnect Universal", INV_UNIDIRECT, string.Format("Devart.Data.Universal.UniProviderFactory, {0}", ass.FullName));

          string webDllPath = Path.Combine(instDir, "Devart.Data.Universal.Web.dll");
          if (File.Exists(webDllPath))
          {
            ass = Assembly.LoadFrom(webDllPath);
            EditConfigWebProviders(cmd, ass.FullName, "dotConnect Universal", "Universal", "Uni", INV_UNIDIRECT, false);
          }
        }
        else
        {
          EditConfig(cmd, "dotConnect Universal", INV_UNIDIRECT, "");
          EditConfigWebProviders(cmd, "", "dotConnect Universal", "Universal", "Uni", INV_UNIDIRECT, false);
        }
      }
      else if (CustomActionUtils.CompareInvariant(provName, PROV_ORASQL, true) == 0)
      {
        if (CustomActionUtils.CompareInvariant(cmd, CMD_INSTALL, true) == 0)
        {
          Assembly ass = Assembly.LoadFrom(Path.Combine(instDir, "Devart.Data.Oracle.dll"));
          EditConfig(cmd, "dotConnect for Oracle", INV_ORASQL, string.Format("Devart.Data.Oracle.OracleProviderFactory, {0}", ass.FullName));

          string webDllPath = Path.Combine(instDir, "Devart.Data.Oracle.Web.dll");
          if (File.Exists(webDllPath))
          {
            ass = Assembly.LoadFrom(webDllPath);
            EditConfigWebProviders(cmd, ass.FullName, "dotConnect for Oracle", "Oracle", "Oracle", INV_ORASQL, false);
          }

          if (net40)
          {
              webDllPath = Path.Combine(instDir, Path.Combine(net4WebFolder, "Devart.Data.Oracle.Web.dll"));
              if (File.Exists(webDllPath))
              {
                  ass = Assembly.LoadFrom(webDllPath);
                  EditConfigWebProviders(cmd, ass.FullName, "dotConnect for Oracle", "Oracle", "Oracle", INV_ORASQL, true);
              }
          }
        }
        else
        {
          EditConfig(cmd, "dotConnect for Oracle", INV_ORASQL, "");
          EditConfigWebProviders(cmd, "", "dotConnect for Oracle", "Oracle", "Oracle", INV_ORASQL, false);
          if (net40)
              EditConfigWebProviders(cmd, "", "dotConnect for Oracle", "Oracle", "Oracle", INV_ORASQL, true);
        }
      }
      else if (CustomActionUtils.CompareInvariant(provName, PROV_SQLDIRECT, true) == 0)
      {
        if (CustomActionUtils.CompareInvariant(cmd, CMD_INSTALL, true) == 0)
        {
          Assembly ass = Assembly.LoadFrom(Path.Combine(instDir, "Devart.Data.SqlServer.dll"));
          EditConfig(cmd, "dotConnect for SQL Server", INV_SQLDIRECT, string.Format("Devart.Data.SqlServer.SqlServerProviderFactory, {0}", ass.FullName));

          string webDllPath = Path.Combine(instDir, "Devart.Data.SqlServer.Web.dll");
          if (File.Exists(webDllPath))
          {
            ass = Assembly.LoadFrom(webDllPath);
            EditConfigWebProviders(cmd, ass.FullName, "dotConnect for SQL Server", "SqlServer", "SqlServer", INV_SQLDIRECT, false);
          }
        }
        else
        {
          EditConfig(cmd, "dotConnect for SQL Server", INV_SQLDIRECT, "");
          EditConfigWebProviders(cmd, "", "dotConnect for SQL Server", "SqlServer", "SqlServer", INV_SQLDIRECT, false);
        }
      }
      else if (CustomActionUtils.CompareInvariant(provName, PROV_SF, true) == 0)
      {
        if (CustomActionUtils.CompareInvariant(cmd, CMD_INSTALL, true) == 0)
        {
          Assembly ass = Assembly.LoadFrom(Path.Combine(instDir, "Devart.Data.Salesforce.dll"));
          EditConfig(cmd, "dotConnect for Salesforce", INV_SF, string.Format("Devart.Data.Salesforce.SalesforceProviderFactory, {0}", ass.FullName));

          string webDllPath = Path.Combine(instDir, "Devart.Data.Salesforce.Web.dll");
          if (File.Exists(webDllPath))
          {
            ass = Assembly.LoadFrom(webDllPath);
            EditConfigWebProviders(cmd, ass.FullName, "dotConnect for Salesforce", "Salesforce", "Salesforce", INV_SF, false);
          }
        }
        else
        {
          EditConfig(cmd, "dotConnect for SQL Server", INV_SF, "");
          EditConfigWebProviders(cmd, "", "dotConnect for Salesforce", "Salesforce", "Salesforce", INV_SF, false);
        }
      }
      else if (CustomActionUtils.CompareInvariant(provName, PROV_DB2, true) == 0)
      {
        if (CustomActionUtils.CompareInvariant(cmd, CMD_INSTALL, true) == 0)
        {
          Assembly ass = Assembly.LoadFrom(Path.Combine(instDir, "Devart.Data.DB2.dll"));
          EditConfig(cmd, "dotConnect for DB2", INV_DB2, string.Format("Devart.Data.DB2.DB2ProviderFactory, {0}", ass.FullName));

          string webDllPath = Path.Combine(instDir, "Devart.Data.DB2.Web.dll");
          if (File.Exists(webDllPath))
          {
            ass = Assembly.LoadFrom(webDllPath);
            EditConfigWebProviders(cmd, ass.FullName, "dotConnect for DB2", "DB2", "DB2", INV_DB2, false);
          }

          if (net40)
          {
              webDllPath = Path.Combine(instDir, Path.Combine(net4WebFolder, "Devart.Data.DB2.Web.dll"));
              if (File.Exists(webDllPath))
              {
                  ass = Assembly.LoadFrom(webDllPath);
                  EditConfigWebProviders(cmd, ass.FullName, "dotConnect for DB2", "DB2", "DB2", INV_DB2, true);
              }
          }
        }
        else
        {
          EditConfig(cmd, "dotConnect for DB2", INV_DB2, "");
          EditConfigWebProviders(cmd, "", "dotConnect for DB2", "DB2", "DB2", INV_DB2, false);
          if (net40)
              EditConfigWebProviders(cmd, "", "dotConnect for DB2", "DB2", "DB2", INV_DB2, true);
        }
      }
      else if (CustomActionUtils.CompareInvariant(provName, PROV_CUSTOM, true) == 0)
      {
        // File id X, suffix Y and prefix Z load Devart.Data.X.dll and write factory type
        // Devart.Data.Y.ZProviderFactory with invariant Devart.Data.Y; a missing argument formats
        // as empty text.
        if (CustomActionUtils.CompareInvariant(cmd, CMD_INSTALL, true) == 0)
        {
          Assembly ass = Assembly.LoadFrom(Path.Combine(instDir, string.Format("Devart.Data.{0}.dll", provFileId)));
          EditConfig(cmd, provShortName, string.Format("Devart.Data.{0}", provNamespaceSuffix), string.Format("Devart.Data.{0}.{1}ProviderFactory, {2}", provNamespaceSuffix, provClassPrefix, ass.FullName));
        }
        else
        {
            EditConfig(cmd, provShortName, string.Format("Devart.Data.{0}", provNamespaceSuffix), "");
        }
      }
      else
      {
          throw new NotSupportedException(string.Format("Provider codename {0} is not supported.", provName));
      }
    }

    /// <summary>
    /// GetMachineConfig32 returns null when the default path has no Framework64 segment, and then
    /// only the one machine.config is edited.
    /// </summary>
    private static void EditConfig(string cmd, string prodName, string invName, string type)
    {
      Configuration machineConfig = ConfigurationManager.OpenMachineConfiguration();

      EditConfig(cmd, prodName, invName, type, machineConfig);

      machineConfig = GetMachineConfig32(machineConfig.FilePath);

      if (machineConfig != null)
      {
        EditConfig(cmd, prodName, invName, type, machineConfig);
      }
    }

    /// <summary>
    /// Builds one add element for DbProviderFactories keyed by its invariant attribute, and saves
    /// only when AddNodeToSection reports a change; a configuration without a system.data section
    /// is left untouched.
    /// </summary>
    private static void EditConfig(string cmd, string prodName, string invName, string type, Configuration machineConfig)
    {
      // get the <system.data> section and write configuration info about newly added provider
      ConfigurationSection sys = machineConfig.GetSection("system.data");
      if (sys != null)
      {
        // For PostgreSQL this yields name "dotConnect for PostgreSQL", invariant
        // Devart.Data.PostgreSql, description "Devart dotConnect for PostgreSQL", and the factory
        // type followed by the assembly full name.
        string providerRegText =
          string.Format("<add name=\"{0}\" invariant=\"{2}\" description=\"Devart {0}\" type=\"{1}\" />",
          prodName, type, invName);

          if (AddNodeToSection(cmd, providerRegText, sys, "system.data", "DbProviderFactories", "invariant", invName))
              machineConfig.Save();
      }
    }

    /// <summary>
    /// Same two-file pattern as EditConfig: the default machine.config first, then the 32-bit one
    /// when its path can be derived.
    /// </summary>
    private static void EditConfigWebProviders(string cmd, string type, string provName, string provNamespacePrefix, string provPrefix, string invName, bool isWeb40)
    {
      Configuration machineConfig = ConfigurationManager.OpenMachineConfiguration();

      EditConfigWebProviders(cmd, type, provName, provNamespacePrefix, provPrefix, invName, machineConfig, isWeb40);

      machineConfig = GetMachineConfig32(machineConfig.FilePath);

      if (machineConfig != null)
      {
        EditConfigWebProviders(cmd, type, provName, provNamespacePrefix, provPrefix, invName, machineConfig, isWeb40);
      }
    }

    /// <summary>
    /// Adds the entry only when IndexOf does not find it, and returns whether the collection
    /// changed so the caller knows to save.
    /// </summary>
    private static bool AddConnectionString(ConnectionStringSettingsCollection connectionStrings, string name, string connectionString, string providerName)
    {
      ConnectionStringSettings cs = new ConnectionStringSettings(name, connectionString, providerName);
      if (connectionStrings.IndexOf(cs) < 0)
      {
        connectionStrings.Add(cs);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Mirror of AddConnectionString; returns true only when an entry was found and removed.
    /// </summary>
    private static bool RemoveConnectionString(ConnectionStringSettingsCollection connectionStrings, string name, string connectionString, string providerName)
    {
      ConnectionStringSettings cs = new ConnectionStringSettings(name, connectionString, providerName);
      if (connectionStrings.IndexOf(cs) >= 0)
      {
        connectionStrings.Remove(cs);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Edits the provider lists of the system.web sections, keyed by provider name, and then adds
    /// or removes the {prefix}Services connection string that those entries name. Saves once at the
    /// end if any step changed something.
    /// </summary>
    private static void EditConfigWebProviders(string cmd, string type, string provName, string provNamespacePrefix, string provPrefix, string invName, Configuration machineConfig, bool isWeb40)
    {
        string[] sections;
        string[] providerNameFormats;
        string[] regNodes;

        if (!isWeb40)
        {
            sections = new string[] { "membership", "profile", "roleManager" };
            providerNameFormats = new string[] { "AspNet{0}MembershipProvider", "AspNet{0}ProfileProvider", "AspNet{0}RoleProvider" };
            regNodes = new string[] { REG_MEMBERSHIP, REG_PROFILE, REG_ROLE };
        }
        else
        {
            sections = new string[] { "membership", "roleManager" };
            providerNameFormats = new string[] { "{0}ExtendedMembershipProvider", "{0}ExtendedRoleProvider" };
            regNodes = new string[] { REG_MEMBERSHIP_EXTENDED, REG_ROLE_EXTENDED };
        }

      bool needToSave = false;

      ConfigurationSectionGroup sectionGroup = machineConfig.GetSectionGroup("system.web");
      if (sectionGroup != null)
      {
          for (int i = 0; i < sections.Length; i++)
          {
              string sectionName = sections[i];
              // The three arrays are parallel, so index i pairs a section, a name format and a
              // template; prefix Oracle at i = 0 gives AspNetOracleMembershipProvider.
              string providerName = String.Format(providerNameFormats[i], provPrefix);
              string provRegText = String.Format(regNodes[i], provPrefix, type, provName, provNamespacePrefix);

              ConfigurationSection section = sectionGroup.Sections[sectionName];
              // With |=, needToSave stays true once any section has changed; a section missing
              // from system.web is skipped.
              if (section != null)
                  needToSave |= AddNodeToSection(cmd, provRegText, section, sectionName, "providers", "name", providerName);
          }
      }

      if (CustomActionUtils.CompareInvariant(CMD_INSTALL, cmd, true) == 0)
      {
        // The connection string is handled even when system.web or its sections are absent.
        needToSave |= AddConnectionString(machineConfig.ConnectionStrings.ConnectionStrings, provPrefix + "Services", DEFAULT_CONNECTION_STRING, invName);
      }
      else
      {
        // A command that is neither /I nor /U changes no connection string here.
        if (CustomActionUtils.CompareInvariant(CMD_UNINSTALL, cmd, true) == 0)
        {
          needToSave |= RemoveConnectionString(machineConfig.ConnectionStrings.ConnectionStrings, provPrefix + "Services", DEFAULT_CONNECTION_STRING, invName);
        }
      }
      // Save.
      if (needToSave)
      {
        machineConfig.Save();
      }
    }

    #region Node manipulation

    /// <summary>
    /// Adds or removes regText to or from the specified section, using a key same as of a node.
    /// </summary>
    /// <param name="cmd">Add means "/I", remove means "/U".</param>
    /// <param name="regText">Provider registration text.</param>
    /// <param name="section">Section to edit.</param>
    /// <param name="sectionName">Section name as a string.</param>
    /// <param name="keyAttributeName">A key attribute for check.</param>
    /// <returns>true if the value needs to be saved.</returns>
    private static bool AddNodeToSection(
      string cmd, string regText, ConfigurationSection section, string sectionName, string sectionListName, string keyAttributeName, string keyAttributeValue)
    {
      // providerNode is null when the section has no recognizable providers list. Install then
      // creates one through AddSection, while uninstall has nothing to remove.
      XmlNode providerNode = GetProviderNode(section, sectionName, sectionListName);

      if (CustomActionUtils.CompareInvariant(CMD_INSTALL, cmd, true) == 0)
      {
        bool needToAdd = true;

        // Check whether the node already exists.
        if (providerNode != null)
        {
          // Keys are compared after ToUpper on both sides, so a reinstall finds an entry that
          // differs only in case and adds no duplicate.
          for (int i = 0; i < providerNode.ChildNodes.Count; i++)
          {
            XmlElement node = providerNode.ChildNodes[i] as XmlElement;
            // Checking if it is an appropriate node.
            if (node != null && node.HasAttribute(keyAttributeName) && node.GetAttribute(keyAttributeName).ToUpper() == keyAttributeValue.ToUpper())
            {
              // The node is already present, no need to add a new one.
              needToAdd = false;
              break;
            }
          }
        }

        if (needToAdd)
        {
          // Add a new node.
          string rawXml = null;
          if (providerNode != null)
          {
              // Appending to the parsed node and splicing its OuterXml back keeps the existing
              // children; the change reaches the configuration only through SetRawXml.
              providerNode.InnerXml += regText;

              rawXml = ReplaceSection(sectionListName, section.SectionInformation.GetRawXml(), providerNode.OuterXml);
          }
          else
          {
              rawXml = AddSection(sectionListName, section.SectionInformation.GetRawXml(), regText);
          }

          // Save.
          section.SectionInformation.SetRawXml(rawXml);
          return true;
        }
      }
      else if (CustomActionUtils.CompareInvariant(CMD_UNINSTALL, cmd, true) == 0)
      {
        // Uninstall.
        if (providerNode != null)
        {
          bool removed = false;
          // The index advances only when nothing is removed, because RemoveChild shifts later
          // children down; this removes every matching entry, duplicates included.
          for (int i = 0; i < providerNode.ChildNodes.Count;)
          {
            XmlElement node = providerNode.ChildNodes[i] as XmlElement;
            // Remove the matching node.
            if (node != null && node.HasAttribute(keyAttributeName) && node.GetAttribute(keyAttributeName).ToUpper() == keyAttributeValue.ToUpper())
            {
              providerNode.RemoveChild(node);
              removed = true;
            }
            else
            {
              // Go to a next node.
              i++;
            }
          }
          if (removed)
          {
            // Saving is left to the caller, which does it only when this returns true.
            section.SectionInformation.SetRawXml(ReplaceSection(sectionListName, section.SectionInformation.GetRawXml(), providerNode.OuterXml));
            return true;
          }
        }
      }
      else
      {
          // An unknown command fails here, before anything in the section is changed.
          throw new NotSupportedException(string.Format("Command {0} is not supported.", cmd));
      }

      return false;
    }

    /// <summary>
    /// Widens the first occurrence of the name back to its '&lt;' and the last occurrence forward
    /// to its '&gt;', so the span runs from the opening tag through the closing tag. In
    /// &lt;membership&gt;&lt;providers&gt;...&lt;/providers&gt;&lt;/membership&gt; with section
    /// "providers", the span is &lt;providers&gt; through &lt;/providers&gt;, which dst replaces.
    /// </summary>
    private static string ReplaceSection(string section, string src, string dst)
    {
      // Create a string builder.
      StringBuilder sb = new StringBuilder(src);
      string xml = sb.ToString();

      // Find the necessary tag. It is denoted by '&lt;', tag name, and '&gt;'.
      // Start and finish tags must be equal for compliance with XML specifications.
      // The start will change to find the start tag (without the attributes).
      // The finish will change to find the finish tag (without the attributes).
      int start = xml.IndexOf(section);
      int finish = xml.LastIndexOf(section);

      // If the tag is not found.
      if (start == -1 || finish == -1)
      {
          throw new Exception(string.Format("Section {0} not found.", section));
      }

      // Find the beginning of the tag.
      start = xml.LastIndexOf('<', start);
      // Find the end of the tag.
      finish = xml.IndexOf('>', finish);
      // Check whether everything is fine.
      if (start == -1 || finish == -1 || start >= finish)
      {
          throw new Exception(string.Format("Section {0} not found.", section));
      }

      // Increment the finish position.
      finish++;

      // Remove old section.
      sb.Remove(start, finish - start);
      // Insert new section.
      sb.Insert(start, dst);

      // Return the result.
      return sb.ToString();
    }

    /// <summary>
    /// Wraps dst in a new &lt;section&gt; element and inserts it just before the last '&lt;' in
    /// src, which is the closing tag when the root section element has one. For example,
    /// &lt;membership&gt;&lt;/membership&gt; becomes
    /// &lt;membership&gt;&lt;providers&gt;…&lt;/providers&gt;&lt;/membership&gt;.
    /// </summary>
    private static string AddSection(string section, string src, string dst)
    {
        // Create a string builder.
        StringBuilder sb = new StringBuilder(src);

        // Find the closing root tag. It is denoted by '&lt;', '/', tag name and '&gt;'.
        int start = sb.ToString().LastIndexOf('<');
        if (start == -1)
        {
            throw new Exception(string.Format("Section {0} not found.", section));
        }

        // Encapsulate the section with appropriate tags.
        dst = string.Format("<{0}>{1}</{0}>", section, dst);

        // Insert the mapping record.
        sb.Insert(start, dst);

        // Return the section after modification.
        return sb.ToString();
    }

    /// <summary>
    /// Parses the section's raw XML into a fragment and inspects only the second child of the
    /// section element. If that child is an add element, the section itself is the list; if it is
    /// named sectionListName, that child is the list. Any other layout returns null.
    /// </summary>
    private static XmlNode GetProviderNode(ConfigurationSection section, string sectionName, string sectionListName)
    {
      XmlDocument doc = new XmlDocument();
      XmlDocumentFragment fragment = doc.CreateDocumentFragment();

      // raw config section
      fragment.InnerXml = section.SectionInformation.GetRawXml();

      if(fragment.ChildNodes.Count > 0)
      {
        if (CustomActionUtils.CompareInvariant(fragment.ChildNodes[0].Name, sectionName, true) == 0)
        {
          XmlNode sectionNode = fragment.ChildNodes[0];
            if (sectionNode.ChildNodes.Count > 1 && sectionNode.ChildNodes[1].Name.ToUpper(CultureInfo.InvariantCulture) == "ADD")
            {
                // flattened list
                return sectionNode;
            }
            if (sectionNode.ChildNodes.Count > 1 && CustomActionUtils.CompareInvariant(sectionNode.ChildNodes[1].Name, sectionListName, false) == 0)
            {
                // list
                return sectionNode.ChildNodes[1];
            }
        }
      }

      return null;
    }

    #endregion

    /// <summary>
    /// Replaces the first path segment equal to framework64 in any case with Framework and rejoins
    /// the segments with backslashes. For example,
    /// C:\Windows\Microsoft.NET\Framework64\vX\Config\machine.config maps to the same path under
    /// Framework. Returns null when no such segment exists.
    /// </summary>
    private static Configuration GetMachineConfig32(string machineConfig64Path)
    {
      string[] splitted = machineConfig64Path.Split(Path.DirectorySeparatorChar);
      for (int i = 0; i < splitted.Length; i++)
      {
        if (splitted[i].ToLower(CultureInfo.InvariantCulture) == "framework64")
        {
          splitted[i] = "Framework";
          StringBuilder path = new StringBuilder();
          foreach (string str in splitted)
            path.Append(path.Length == 0 ? str : "\\" + str);

          return ConfigurationManager.OpenMappedMachineConfiguration(new ConfigurationFileMap(path.ToString()));
        }
      }

      return null;
    }
  }
}
