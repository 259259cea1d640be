/*
 * Holds the close-all action group id and one shared empty ICloseAllItems whose item list is
 * empty, current item is null and QueryClose does nothing, for use when there is nothing to close.
 */
using JetBrains.DataStructures;
using System.Collections.Generic;

namespace JetBrains.UI.ActionSystem.Actions.CloseAll {
  public static class CloseAll {
    public static readonly string ActionGroupId = "CloseAll.Group";
    public static readonly ICloseAllItems EmptyItemsList = new EmptyCloseAllItems();

    private class EmptyCloseAllItems : ICloseAllItems {
      public IReadOnlyList<ICloseAllItem> Items {
        get { return ImmutableArray<ICloseAllItem>.Empty; }
      }

      public ICloseAllItem CurrentItem {
        get { return null; }
      }

      public void QueryClose(IEnumerable<ICloseAllItem> items){}
    }
  }
}
