using System;
using System.Collections.ObjectModel;

namespace Devart.Data.Synchronization
{
    /// <summary>
    /// Provides a collection of Sync Framework adapter configurations.
    /// </summary>
    [Serializable]
    public class SyncProviderAdapterConfigurationCollection : Collection<SyncProviderAdapterConfiguration>
    {
        /// <summary>
        /// Returns the adapater configuration for the table with the specified global table name.
        /// </summary>
        /// <value>The adapter configuration for the table.</value>
        public SyncProviderAdapterConfiguration this[string globalTableName]
        {
            get
            {
                if (string.IsNullOrEmpty(globalTableName))
                    throw new ArgumentException("globalTableName");

                foreach (SyncProviderAdapterConfiguration configuration in this)
                {
                    // The lookup is by GlobalTableName, not TableName, with an exact
                    // case-sensitive match, and the first match wins. A missing name returns null.
                    // Every entry needs a non-null GlobalTableName.
                    if (configuration.GlobalTableName.Equals(globalTableName))
                        return configuration;
                }

                return null;
            }
        }
    }
}
