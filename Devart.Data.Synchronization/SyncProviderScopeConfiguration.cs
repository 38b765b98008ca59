using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using System.Xml.Serialization;

namespace Devart.Data.Synchronization
{
    /// <summary>
    /// Defines and retrieves information about a synchronization scope.
    /// </summary>
    /// <remarks>
    /// Use the SyncProviderScopeConfiguration class to define information about a Synchronization scope. The <see cref="SyncProviderAdapterConfigurationCollection">AdapterConfigurations</see> property of a SyncProviderScopeConfiguration object contains a collection of SyncProviderAdapterConfiguration objects. Each SyncProviderAdapterConfiguration object corresponds to a table in a synchronization job.
    /// </remarks>
    [SuppressMessage("Microsoft.Usage", "CA2227")]
    public class SyncProviderScopeConfiguration
    {
        /// <summary>
        /// Initializes a new class instance.
        /// </summary>
        public SyncProviderScopeConfiguration()
        {
            // AdapterConfigurations starts empty, so a scope stored with no Adapter elements
            // yields no adapters in Configurate rather than a failure. ConfigurationId is marked
            // XmlIgnore, so it is never read from or written to the XML. Unknown child elements
            // are kept in UnmappedElements and written back on save.
            AdapterConfigurations = new SyncProviderAdapterConfigurationCollection();
        }

        /// <summary>
        /// Gets or sets the configuration id which determines the sync scope schema version.
        /// </summary>
        /// <value>The configuration id.</value>
        [XmlIgnore]
        internal Guid ConfigurationId { get; set; }

        /// <summary>
        /// Collection containing <see cref="SyncProviderAdapterConfiguration">SyncProviderAdapterConfigurations</see> for all tables being synchronized that are defined by the current <see cref="SyncProviderScopeConfiguration">scope</see>. 
        /// </summary>
        /// <value>The adapter configurations collection.</value>
        [XmlElement("Adapter")]
        public SyncProviderAdapterConfigurationCollection AdapterConfigurations { get; set; }

        /// <summary>
        /// Whether the current configuration is template.
        /// </summary>
        /// <value>A value indicating whether the current configuration is template.</value>
        [XmlAttribute("IsTemplate")]
        public bool IsTemplate { get; set; }

        /// <summary>
        /// Used for serializing unknown attributes.
        /// </summary>
        [XmlAnyElement]
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public XmlElement[] UnmappedElements { get; set; }
    }
}
