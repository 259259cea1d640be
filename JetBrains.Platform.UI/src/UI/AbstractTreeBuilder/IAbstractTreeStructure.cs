using System.Collections;
using JetBrains.CommonControls;

namespace JetBrains.UI.AbstractTreeBuilder
{
  /// <summary>
  /// Stores tree structure.
  /// </summary>
  public interface IAbstractTreeStructure
  {
    /// <summary>
    /// Gets root item of the tree.
    /// </summary>
    /// <remarks>
    /// This item will be presented in the tree control as root, item itself will not be
    /// presented.
    /// </remarks>
    object Root { get; }

    /// <summary>
    /// Gets child items of the specified item.
    /// </summary>
    /// <param name="item">Tree item.</param>
    /// <returns>Child items.</returns>
    /// <remarks>
    /// If this method throws <see cref="CachedException"/>, the exception is
    /// presented to the user instead of regular children set. The node is treeExpander
    /// if user wishes to look at an exception.
    /// </remarks>
    IEnumerable GetChildren(object item);

    /// <summary>
    /// Checks if the children have the same site.
    /// </summary>
    /// <param name="child1">First child.</param>
    /// <param name="child2">Second child.</param>
    /// <returns><c>true</c> if children are the same.</returns>
    bool AreChildrenEquivalent(object child1, object child2);

    /// <summary>
    /// Gets hash code for item which is used to check if items are equivalent.
    /// Doesn't need to have the same semantics as <see cref="object.GetHashCode"/>.
    /// </summary>
    int GetChildEquivalenceHashCode(object child);

    /// <summary>
    /// Converts item into structure which may outlive it.
    /// </summary>
    /// <param name="item">Item to convert.</param>
    /// <remarks>
    /// Result is not required to work nor as item identifier, nor a key to
    /// <see cref="RestoreItem"/> method.
    /// </remarks>
    object SaveItem(object item);
		
    /// <summary>
    /// Converts handle prepared by <see cref="SaveItem" /> into item.
    /// </summary>
    /// <remarks>
    /// The method doesn't need to preserve same semantics as
    /// <see cref="object.Equals" /> method class.
    /// </remarks>
    /// <param name="o">Item to convert.</param>
    object RestoreItem(object o);

    /// <summary>
    /// Lets a node show an expander before its children are fetched.
    /// </summary>
    bool CanHaveChildren(object item);
		
    /// <summary>
    /// Read when a node is first built to set its starting expanded state.
    /// </summary>
    bool IsInitiallyExpanded(object item);

    /// <summary>
    /// When true, a parent with a single child expands that child as well.
    /// </summary>
    bool AutoExpandSingleChild { get; }
  }
}
