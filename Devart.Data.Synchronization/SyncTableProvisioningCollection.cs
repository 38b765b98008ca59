/*
 * Holds table provisioning objects and adds lookup by unquoted global table name.
 */
namespace Devart.Data.Synchronization
{
  using System;
  using System.Collections.ObjectModel;
  using Microsoft.Synchronization.Data;
  using System.Linq;

  public class SyncTableProvisioningCollection : Collection<SyncTableProvisioning>
  {
    public SyncTableProvisioning this[string globalTableName]
    {
      get
      {
        if (string.IsNullOrEmpty(globalTableName))
        {
          throw new ArgumentException("globalTableName");
        }

        // Plain string equality, so case matters; returns the first match, or null when none
        // matches.
        return Enumerable.FirstOrDefault<SyncTableProvisioning>(Enumerable.Where<SyncTableProvisioning>(Items, p => p.UnquotedGlobalName == globalTableName));
      }
    }

    public SyncTableProvisioningCollection() {
    }
  }
}
