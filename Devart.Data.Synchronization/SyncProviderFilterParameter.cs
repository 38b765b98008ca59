using System;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace Devart.Data.Synchronization
{
    /// <summary>
    /// Provides parameters for synchronization filtering.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(DBNull))]
    public class SyncProviderFilterParameter
    {
        /// <summary>
        /// Initializes a new class instance.
        /// </summary>
        public SyncProviderFilterParameter()
        {
        }

        /// <summary>
        /// Initializes a new class instance.
        /// </summary>
        /// <param name="parameter">The database parameter.</param>
        public SyncProviderFilterParameter(DbParameter parameter)
        {
            if (parameter == null)
                throw new ArgumentNullException("parameter");
            // Name and value are copied when the object is constructed, so later assignments to
            // the DbParameter are not seen here. The name must match a parameter of the
            // select-changes command for ConfigurateAdapter to apply the value.
            ParameterName = parameter.ParameterName;
            // Value is typed object for XML serialization. DBNull is declared to the serializer
            // through XmlInclude, because a database parameter's Value may be DBNull.Value rather
            // than null.
            Value = parameter.Value;
        }

        /// <summary>
        /// Gets or sets the name of the parameter.
        /// </summary>
        /// <value>The parameter name.</value>
        [XmlAttribute("name")]
        public string ParameterName { get; set; }

        /// <summary>
        /// Gets or sets the parameter value.
        /// </summary>
        /// <value>The parameter value.</value>
        [XmlElement("Value")]
        [SuppressMessage("Microsoft.Design",
            "CA1020:AvoidNamespacesWithFewTypes", Justification = "It is a serialization stub.")]
        public object Value { get; set; }
    }
}
