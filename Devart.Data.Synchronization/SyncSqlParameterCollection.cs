/*
 * Holds database parameters and adds a lookup by name that scans them in order and returns the
 * first exact match, or null when none matches.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Common;

namespace Devart.Data.Synchronization
{
    public class SyncSqlParameterCollection : Collection<DbParameter>
    {
        public DbParameter this[string parameterName]
        {
            get
            {
                // A null or empty name throws instead of returning null.
                if (string.IsNullOrEmpty(parameterName))
                    throw new ArgumentException("parameterName");

                foreach (DbParameter parameter in this)
                {
                    // The comparison is ordinal and case-sensitive, so "Id" does not match "id".
                    if (parameter.ParameterName == parameterName)
                        return parameter;
                }

                return null;
            }
        }
    }
}
