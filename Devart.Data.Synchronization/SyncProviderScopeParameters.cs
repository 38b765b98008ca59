using System;
using System.Xml.Serialization;

namespace Devart.Data.Synchronization
{
    /// <summary>
    /// Creates a container for sync provider scope parameters.
    /// </summary>
    [Serializable]
    public class SyncProviderScopeParameters
    {
        /// <summary>
        /// Initializes a new class instance.
        /// </summary>
        public SyncProviderScopeParameters()
        {
            // Starts empty, so AdapterParameters is not null after construction. Looking up a
            // table that has no parameters returns null rather than throwing.
            AdapterParameters = new SyncProviderAdapterParametersCollection();
        }

        /// <summary>
        /// Gets or sets a collection of <see cref="SyncProviderAdapterParameters">SyncProviderAdapterParameters</see> for all the synchronization adapters.
        /// </summary>
        /// <value>The sync provider adapter parameters collection.</value>
        [XmlElement("AdapterParams")]
        public SyncProviderAdapterParametersCollection AdapterParameters { get; set; }
    }
}
