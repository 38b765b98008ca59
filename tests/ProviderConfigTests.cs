/*
 * Drives the non-public static methods of ProviderConfig.CfgEditor through reflection on a
 * temporary copy of Mono's machine.config, and runs its executable under mono with a private
 * configuration directory. Call finds a method by name and argument count and rethrows any
 * exception the method raised with its own stack trace, so Assert.Throws sees the real type. The
 * remaining helpers open the copied file as machine configuration, take sections of system.web and
 * count add elements in a section's raw XML.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml;
using Xunit;

namespace Backend.Tests
{
  /// <summary>
  /// CfgEditor's node and connection-string logic on a copy of Mono's machine.config.
  /// </summary>
  public class ProviderConfigTests
  {
    /// <summary>
    /// throwOnError is true, so a missing type fails the class at load rather than at first use.
    /// </summary>
    static readonly Type Editor = Type.GetType("ProviderConfig.CfgEditor, ProviderConfig", true);
    static readonly string[] WebSections = { "membership", "profile", "roleManager" };

    static object Call(string name, params object[] args)
    {
      try
      {
        // A method is matched on name and parameter count only, then invoked with no target as a
        // static.
        return Array.Find(Editor.GetMethods(BindingFlags.NonPublic | BindingFlags.Static),
          m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(null, args);
      }
      catch (TargetInvocationException e)
      {
        // Rethrows the inner exception with its original stack trace; the bare throw after it
        // never runs and only satisfies the rule that every path returns or throws.
        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        throw;
      }
    }

    static string CopyOfMachineConfig()
    {
      // A unique temporary name for each copy keeps tests from sharing or editing the same file.
      string path = Path.Combine(Path.GetTempPath(), "machine-" + Guid.NewGuid().ToString("N") + ".config");
      File.Copy("/etc/mono/4.5/machine.config", path);
      return path;
    }

    static Configuration Open(string path)
    {
      // Opens the copy as if it were the machine configuration.
      return ConfigurationManager.OpenMappedMachineConfiguration(new ConfigurationFileMap(path));
    }

    static ConfigurationSection WebSection(Configuration config, string name)
    {
      return config.GetSectionGroup("system.web").Sections[name];
    }

    static int CountEntries(ConfigurationSection section, string key)
    {
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(section.SectionInformation.GetRawXml());
      // The XPath match on name is case sensitive, so "P" and "p" are counted separately.
      return doc.SelectNodes(string.Format("//add[@name='{0}']", key)).Count;
    }

    static void EditWebProviders(string cmd, Configuration config)
    {
      // Uses fixed assembly, description and name values, with "Sample.Data" as the connection
      // string's provider.
      Call("EditConfigWebProviders", cmd, "Sample.Web, Version=1.0.0.0", "Sample provider", "Sample", "Sample", "Sample.Data", config, false);
    }

    [Fact]
    public void InstallAddsEachWebProviderOnceAndUninstallRemovesIt()
    {
      string path = CopyOfMachineConfig();
      Configuration config = Open(path);

      // Installing twice proves a repeated install adds no second entry.
      EditWebProviders("/I", config);
      EditWebProviders("/I", config);
      foreach (string name in WebSections)
      {
        // The key is AspNetSample plus the section name with a capital first letter and Provider,
        // except roleManager, which becomes Role: membership gives AspNetSampleMembershipProvider.
        string key = string.Format("AspNetSample{0}Provider", name == "roleManager" ? "Role" : char.ToUpper(name[0]) + name.Substring(1));
        Assert.Equal(1, CountEntries(WebSection(config, name), key));
      }
      // The file is opened again so the check reads what install saved to disk rather than the
      // in-memory object.
      ConnectionStringSettings saved = Open(path).ConnectionStrings.ConnectionStrings["SampleServices"];
      Assert.Equal("Sample.Data", saved.ProviderName);

      EditWebProviders("/U", config);
      Assert.Equal(0, CountEntries(WebSection(config, "membership"), "AspNetSampleMembershipProvider"));
      Assert.Equal(0, CountEntries(WebSection(config, "roleManager"), "AspNetSampleRoleProvider"));
      Assert.Null(Open(path).ConnectionStrings.ConnectionStrings["SampleServices"]);
    }

    [Fact]
    public void NodeRules()
    {
      Configuration config = Open(CopyOfMachineConfig());
      ConfigurationSection section = WebSection(config, "profile");
      string entry = "<add name=\"P\" type=\"T\" />";

      // A section without a provider list gets a new one.
      section.SectionInformation.SetRawXml("<profile>\n</profile>");
      // Returns true when the section changed; the entry goes into a newly made providers element.
      Assert.True((bool)Call("AddNodeToSection", "/I", entry, section, "profile", "providers", "name", "P"));
      Assert.Equal(1, CountEntries(section, "P"));
      Assert.Contains("<providers>", section.SectionInformation.GetRawXml());

      // Uninstall removes every match, whatever the case of the key.
      section.SectionInformation.SetRawXml("<profile>\n<providers><add name=\"P\" /><add name=\"Q\" /><add name=\"p\" /></providers>\n</profile>");
      // Lower-case /u is accepted, and every add whose name matches P in any case is removed while
      // Q stays.
      Assert.True((bool)Call("AddNodeToSection", "/u", entry, section, "profile", "providers", "name", "P"));
      Assert.Equal(0, CountEntries(section, "P") + CountEntries(section, "p"));
      Assert.Equal(1, CountEntries(section, "Q"));
      // A second uninstall finds nothing and returns false.
      Assert.False((bool)Call("AddNodeToSection", "/U", entry, section, "profile", "providers", "name", "P"));

      Assert.Throws<NotSupportedException>(() => Call("AddNodeToSection", "/X", entry, section, "profile", "providers", "name", "P"));
      // ReplaceSection on these arguments must raise exactly a plain Exception.
      Assert.Throws<Exception>(() => Call("ReplaceSection", "providers", "<profile />", "<providers />"));
    }

    [Fact]
    public void UnsupportedProductIsLoggedAndMissingArgumentsGoToStandardError()
    {
      string log = Path.Combine(Path.GetTempPath(), "providerconfig-" + Guid.NewGuid().ToString("N") + ".log");
      string exe = Editor.Assembly.Location;

      // An unsupported product is reported in the log file given as the last argument, not on the
      // console.
      Run(exe, string.Format("/I \"No such product\" /tmp \"\" \"\" \"\" \"\" \"{0}\"", log));
      Assert.Contains("Provider codename No such product is not supported.", File.ReadAllText(log));

      Assert.Contains("Config editor needs 3 parameters.", Run(exe, "/I"));
    }

    static string Run(string exe, string arguments)
    {
      // Runs the assembly under mono with standard error captured.
      ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
      info.UseShellExecute = false;
      info.RedirectStandardError = true;
      // A copy of Mono's configuration, so that no run edits the machine's own.
      string cfgDir = Path.Combine(Path.GetTempPath(), "monocfg-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Path.Combine(cfgDir, "mono", "4.5"));
      File.Copy("/etc/mono/config", Path.Combine(cfgDir, "mono", "config"));
      File.Copy("/etc/mono/4.5/machine.config", Path.Combine(cfgDir, "mono", "4.5", "machine.config"));
      // MONO_CFG_DIR points mono at the copy.
      info.EnvironmentVariables["MONO_CFG_DIR"] = cfgDir;
      using (Process process = Process.Start(info))
      {
        // Standard error is read to the end before waiting, so a full pipe cannot stall the child.
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return error;
      }
    }
  }
}
