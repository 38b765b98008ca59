// Stand-in of the sync framework's scope, table and column descriptions, for the provisioning library (003) and the Oracle provider (002).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Microsoft.Synchronization.Data
{
    /// <summary>
    /// How a provisioning step treats an object: always create it, create it when it is missing,
    /// leave it alone, or use the existing one.
    /// </summary>
    public enum DbSyncCreationOption
    {
        Create,
        CreateOrUseExisting,
        Skip,
        UseExisting
    }

    public class DbSyncScopeDescription
    {
        public DbSyncScopeDescription()
        {
            Tables = new Collection<DbSyncTableDescription>();
        }

        public DbSyncScopeDescription(string scopeName)
            : this()
        {
            ScopeName = scopeName;
        }

        public string ScopeName { get; set; }

        public string UserComment { get; set; }

        public Collection<DbSyncTableDescription> Tables { get; private set; }
    }

    public class DbSyncTableDescription
    {
        public DbSyncTableDescription()
        {
            Columns = new DbSyncColumnDescriptionCollection();
        }

        /// <summary>
        /// The table name serves as both the local and the global name.
        /// </summary>
        public DbSyncTableDescription(string tableName)
            : this()
        {
            LocalName = tableName;
            GlobalName = tableName;
        }

        public string LocalName { get; set; }

        public string GlobalName { get; set; }

        public string UnquotedLocalName
        {
            get { return Unquote(LocalName); }
        }

        public string UnquotedGlobalName
        {
            get { return Unquote(GlobalName); }
        }

        public DbSyncColumnDescriptionCollection Columns { get; private set; }

        public IEnumerable<DbSyncColumnDescription> PkColumns
        {
            get
            {
                foreach (DbSyncColumnDescription column in Columns)
                    if (column.IsPrimaryKey)
                        yield return column;
            }
        }

        public override string ToString()
        {
            return LocalName;
        }

        // Names are quoted in brackets, as the column collection's keys are.
        private static string Unquote(string name)
        {
            if (name != null && name.Length > 1 && name.StartsWith("[") && name.EndsWith("]"))
                return name.Substring(1, name.Length - 2);
            return name;
        }
    }

    /// <summary>
    /// A column of a table description. It is stored inside the serialized scope configuration,
    /// so every member is a read-write property that XmlSerializer writes and reads back.
    /// </summary>
    public class DbSyncColumnDescription
    {
        [XmlAttribute("name")]
        public string UnquotedName { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("size")]
        public string Size { get; set; }

        [XmlAttribute("precision")]
        public int Precision { get; set; }

        [XmlAttribute("scale")]
        public int Scale { get; set; }

        [XmlAttribute("null")]
        public bool IsNullable { get; set; }

        [XmlAttribute("pk")]
        public bool IsPrimaryKey { get; set; }
    }

    public class DbSyncColumnDescriptionCollection : Collection<DbSyncColumnDescription>
    {
        /// <summary>
        /// Looks a column up by its quoted name, "[name]"; a missing column gives null.
        /// </summary>
        public DbSyncColumnDescription this[string quotedName]
        {
            get
            {
                foreach (DbSyncColumnDescription column in this)
                    if ("[" + column.UnquotedName + "]" == quotedName)
                        return column;
                return null;
            }
        }
    }
}
