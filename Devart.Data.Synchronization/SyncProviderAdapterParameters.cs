using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace Devart.Data.Synchronization
{
    /// <summary>
    /// A container class for sync provider adapter parameters.
    /// </summary>
    [Serializable]
    public class SyncProviderAdapterParameters
    {
        /// <summary>
        /// Initializes a new class instance.
        /// </summary>
        public SyncProviderAdapterParameters()
        {
            // Starts empty, so an AdapterParams element without FilterParam children deserializes
            // to an empty collection, not null. TableName is the key used by
            // SyncProviderAdapterParametersCollection, matched exactly and case-sensitively.
            FilterParameters = new Collection<SyncProviderFilterParameter>();
        }

        /// <summary>
        /// Gets or sets a collection consisting of all the valid parameters passed as WHERE conditions when querying all synchronization job tables for changes.
        /// </summary>
        /// <value>A collection consisting of all the valid parameters passed as WHERE conditions.</value>
        [XmlElement("FilterParam")]
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
        public Collection<SyncProviderFilterParameter> FilterParameters { get; set; }

        /// <summary>
        /// Gets or sets the table name for which to set the synchronization filter parameters.
        /// </summary>
        /// <value>The name of the table for which to set the synchronization filter parameters.</value>
        [XmlAttribute("name")]
        public string TableName { get; set; }
    }
}
