using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  /// <summary>
  /// Control's the view's model. Almost everything link to the model is handled by this interface.
  /// The view does not need anything but the root node and does not need to know objects meaning at all.
  /// </summary>
  public interface ITreeModelProvider
  {
    /// <summary>
    /// The root of the tree data.
    /// </summary>
    [NotNull]
    object Root { get; }

    /// <summary>
    /// Determines whether this specified model has children.
    /// </summary>
    /// <param name="model">An arbitrary tree node/</param>
    /// <returns>True if this node has at least one child.</returns>
    bool HasChildren([NotNull] object model);

    /// <summary>
    /// Gets the children.
    /// </summary>
    /// <param name="parent">An arbitrary tree node.</param>
    /// <returns>Children list.</returns>
    [CanBeNull]
    IList GetChildren([NotNull] object parent);
    
    /// <summary>
    /// Null means the model sends no change notifications.
    /// </summary>
    [CanBeNull]
    ITreeModelChangeTracker GetChangeTracker();

    /// <summary>
    /// Null means the default object equality is used.
    /// </summary>
    [CanBeNull]
    IEqualityComparer<object> GetCustomComparer();

    /// <summary>
    /// Null means expansion and selection state are not restored.
    /// </summary>
    [CanBeNull]
    ITreeStateRestoreSupportSimple GetStateRestoreSupport();
  }
}
