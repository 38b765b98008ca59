using System;
using System.Collections.ObjectModel;

namespace Devart.Data.Synchronization
{
    /// <summary>
    /// Provides a collection of Sync Framework adapter parameters.
    /// </summary>
    [Serializable]
    public class SyncProviderAdapterParametersCollection : Collection<SyncProviderAdapterParameters>
    {
        /// <summary>
        /// Returns <see cref="SyncProviderAdapterParameters"/> by the table name.
        /// </summary>
        /// <param name="tableName">The name of the table.</param>
        /// <returns><see cref="SyncProviderAdapterParameters"/>.</returns>
        public SyncProviderAdapterParameters this[string tableName]
        {
            get
            {
                if (string.IsNullOrEmpty(tableName))
                    throw new ArgumentException("tableName");

                foreach (SyncProviderAdapterParameters parameters in this)
                {
                    // Matching is exact and case-sensitive, and the first entry with that name
                    // wins when names repeat. A missing table gives null, not an exception. Every
                    // entry needs a non-null TableName, because Equals is called on it.
                    if (parameters.TableName.Equals(tableName))
                        return parameters;
                }

                return null;
            }
        }
    }
}
