using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataStructures;

namespace JetBrains.UI.ActionSystem.Actions.CloseAll
{
  /// <summary>
  /// Represents items to be closed in the "Close All..." operation
  /// </summary>
  public interface ICloseAllItems
  {
    /// <summary>
    /// Returns a list of items to be closed.
    /// </summary>
    [NotNull]
    IReadOnlyList<ICloseAllItem> Items { get; }

    /// <summary>
    /// Changes <see cref="ICloseAllItem.QueryClose"/> property for given items.
    /// </summary>
    /// <param name="items">Items to be updated.</param>
    void QueryClose([NotNull] IEnumerable<ICloseAllItem> items);
  }
}
