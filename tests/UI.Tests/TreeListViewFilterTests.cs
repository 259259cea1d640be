/*
 * Checks that a filter applied while the node-state provider's ModificationCookie is held shows
 * once the using block disposes it. A two-leaf model is first filtered to "a", then to "b" inside
 * the block, and after each the root's filtered children are compared by their source objects.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.UI.Avalon.TreeListView.Implementation.Default;
using Xunit;

namespace UI.Tests
{
  /// <summary>
  /// The filter of a tree list view's node states, over a root with the leaves "a" and "b".
  /// </summary>
  public class TreeListViewFilterTests
  {
    private class TwoLeavesModel : ITreeModelProvider
    {
      public object Root { get { return "root"; } }
      public bool HasChildren(object model) { return Equals(model, Root); }
      /// <summary>
      /// Only the root has children; any other model gets null, so "a" and "b" are leaves.
      /// </summary>
      public IList GetChildren(object parent) { return Equals(parent, Root) ? new[] { "a", "b" } : null; }
      public ITreeModelChangeTracker GetChangeTracker() { return null; }
      public IEqualityComparer<object> GetCustomComparer() { return null; }
      public ITreeStateRestoreSupportSimple GetStateRestoreSupport() { return null; }
    }

    [Fact]
    public void FilterChangedInsideAModificationShowsTheNewFilterWhenItEnds()
    {
      var provider = new NodeStateProvider(new TwoLeavesModel());
      provider.ApplyFilter(new DelegateFilterDescriptor(o => Equals(o, "a")));
      Assert.Equal(new object[] { "a" }, provider.Root.FilteredChildren.Select(n => n.SourceObject).ToArray());

      using (provider.ModificationCookie)
        provider.ApplyFilter(new DelegateFilterDescriptor(o => Equals(o, "b")));

      Assert.Equal(new object[] { "b" }, provider.Root.FilteredChildren.Select(n => n.SourceObject).ToArray());
    }
  }
}
