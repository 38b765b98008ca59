/*
 * Holds the version of a database's sync metadata layout as a major number, a minor number and an
 * extended text, compared by value. The three-argument constructor marks the value as provisioned.
 * A default value has zero versions, a null ExtendedInfo and IsProvisioned false.
 */
using System;

namespace Devart.Data.Synchronization.Base
{
    /// <summary>
    /// The version of the sync metadata layout in a database. A value type, so a copy can be
    /// changed without changing the original.
    /// </summary>
    public struct DbSyncSchemaInfo : IEquatable<DbSyncSchemaInfo>
    {
        public DbSyncSchemaInfo(int majorVersion, int minorVersion, string extendedInfo)
            : this()
        {
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
            ExtendedInfo = extendedInfo;
            IsProvisioned = true;
        }

        public int MajorVersion { get; private set; }

        public int MinorVersion { get; private set; }

        public string ExtendedInfo { get; private set; }

        public bool IsProvisioned { get; set; }

        public bool Equals(DbSyncSchemaInfo other)
        {
            // IsProvisioned is left out of equality, so a provisioned value and an unprovisioned
            // copy with the same versions are equal. ExtendedInfo is compared with string ==,
            // which is ordinal and treats two nulls as equal.
            return MajorVersion == other.MajorVersion && MinorVersion == other.MinorVersion && ExtendedInfo == other.ExtendedInfo;
        }

        public override bool Equals(object obj)
        {
            return obj is DbSyncSchemaInfo && Equals((DbSyncSchemaInfo)obj);
        }

        public override int GetHashCode()
        {
            // Only the compared fields are hashed, which keeps the hash consistent with Equals.
            // For example, 1.2 with a null ExtendedInfo gives 1 ^ (2 << 8) = 513.
            return MajorVersion ^ (MinorVersion << 8) ^ (ExtendedInfo == null ? 0 : ExtendedInfo.GetHashCode());
        }

        public static bool operator ==(DbSyncSchemaInfo left, DbSyncSchemaInfo right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(DbSyncSchemaInfo left, DbSyncSchemaInfo right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            // ExtendedInfo is not printed, so two unequal values can print the same text.
            return string.Format("{0}.{1}", MajorVersion, MinorVersion);
        }
    }
}
