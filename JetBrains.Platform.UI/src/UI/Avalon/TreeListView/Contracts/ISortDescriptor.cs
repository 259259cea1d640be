using System;
using JetBrains.Annotations;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  /// <summary>
  /// This interface describes sorting mechanics.
  /// </summary>
  /// <remarks>
  /// No need to implement it from scratch. Check derivatives first.
  /// </remarks>
  public interface ISortDescriptor
  {
    /// <summary>
    /// Returns the comparison for the children of the given non-null parent.
    /// </summary>
    Comparison<object> GetComparision([NotNull] object parent);
  }
}
