/*
 * Holds at most one change object per provider during one propagation: a later contribution for
 * the same provider replaces the earlier one. GetChanges filters all stored changes by type, and
 * GetChange returns null when a provider contributed nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Application.Changes
{
  internal class ChangeMap : IChangeMap
  {
    private readonly Dictionary<IChangeProvider, object> myChangeProviderToChangesMap = new Dictionary<IChangeProvider, object>();

    public void ContributeChange(IChangeProvider changeProvider, object change)
    {
      myChangeProviderToChangesMap[changeProvider] = change;
    }

    public IEnumerable<TChangeType> GetChanges<TChangeType>()
    {
      return myChangeProviderToChangesMap.Values.OfType<TChangeType>();
    }

    public object GetChange(IChangeProvider changeProvider)
    {
      if (changeProvider == null) throw new ArgumentNullException("changeProvider");
      object change;
      myChangeProviderToChangesMap.TryGetValue(changeProvider, out change);
      return change;
    }
  }
}
