/*
 * Captures which nodes of a tree are selected and expanded from an ITreeNodeStateProvider, then
 * reapplies that state to a provider whose model may have been rebuilt. The constructor records
 * each selected object as a SerializableSelection path. It records expansion as an ordered set of
 * identities, gathered by a walk from the root that descends only into expanded children. ApplyTo
 * uses one of two strategies. If the model's state-restore support offers an advanced interface,
 * identities are mapped back to model objects and located by object path. Otherwise the new tree
 * is visited and nodes whose identity matches are expanded or selected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.UI.Avalon.TreeListView.Implementation;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Avalon.TreeListView.Contracts
{
  public class ProviderSavedState
  {
    private readonly JetHashSet<SerializableSelection> mySelected;
    /// <summary>
    /// Insertion order follows the order GeneralUtil.Dfs visits nodes, and ApplyByRemapping expands
    /// nodes in that same order.
    /// </summary>
    private readonly OrderedHashSet<object> myExpanded;

    public ProviderSavedState(ITreeNodeStateProvider provider)
    {
      var model = provider.Model;
      var selectedModels = provider.SelectionManager.SelectedNodes.Select(x => new SerializableSelection(x.SourceObject, model)).ToArray();

      mySelected = new JetHashSet<SerializableSelection>(selectedModels);

      myExpanded = new OrderedHashSet<object>();
      // The walk starts at provider.Root, so the root's identity is stored too; only expanded
      // children are followed further.
      GeneralUtil.Dfs(provider.Root,
        o =>
        {
          myExpanded.Add(GetIdentity(o.SourceObject, model));
          return true;
        },
        o => o.Children.Where(state => state.IsExpanded),
        JetFunc<INodeState>.True);
    }

    /// <summary>
    /// Returns the object itself when the model has no state-restore support, otherwise its
    /// support-defined identity; saving and matching both use this so keys compare consistently.
    /// </summary>
    private static object GetIdentity(object model, ITreeModelProvider modelProvider)
    {
      var stateRestoreSupport = modelProvider.GetStateRestoreSupport();
      if (stateRestoreSupport == null)
        return model;
      return stateRestoreSupport.GetIdentity(model);
    }

    public void ApplyTo(ITreeNodeStateProvider nodeStateProvider)
    {
      // All expansion and selection changes run while the provider's ModificationCookie is held;
      // it is disposed when the block ends.
      using (nodeStateProvider.ModificationCookie)
      {
        var treeState = nodeStateProvider.Model.GetStateRestoreSupport();
        var stateAdvanced = treeState.IfNotNull(a => a.GetAdvanced());

        // if supports advanced state return, then user can restore the same nodes for
        // different state. Visit all copies of expanded object and expand it
        if (stateAdvanced != null)
          ApplyByRemapping(nodeStateProvider, stateAdvanced);
        else
          ApplyByVisitingNewTree(nodeStateProvider);
      }
    }

    private void ApplyByRemapping(ITreeNodeStateProvider nodeStateProvider, ITreeStateRestoreSupportAdvanced stateAdvanced)
    {
      // One stored identity can map to several model objects through FromIdentity. Each one's
      // chain of parents from GetParent is turned into an object path for ByObjectPath, and
      // objects with no node are skipped.
      Action<IEnumerable<object>, Action<INodeState>> visitAndDo =
        (objects, action) =>
          objects.SelectMany(c => stateAdvanced.FromIdentity(c).ToList()
            .Select(newModel => new {key = newModel, path = GeneralUtil.SelfAndParentReversedPath(newModel, stateAdvanced.GetParent).Reverse()})
            .Select(a => new {a, node = nodeStateProvider.ByObjectPath(a.path)})
            .Where(a => a.node != null)
            .Select(a => a.node)).ForEach(action);

      visitAndDo(myExpanded, node =>
      {
        nodeStateProvider.SetIsExpanded(node, true);
        // without this call subsequent expanding can throw an exception, because Model is not in consistent
        // state after BeforeSetIsExpanded is called, so call UpdateModelItems by hand
        nodeStateProvider.Model.GetChildren(node.SourceObject);
      });

      // Here selection is restored after expansion, whereas ApplyByVisitingNewTree selects first.
      SerializableSelection.Select(nodeStateProvider, mySelected);
    }

    private void ApplyByVisitingNewTree(ITreeNodeStateProvider nodeStateProvider)
    {
      SerializableSelection.Select(nodeStateProvider, mySelected);

      var model = nodeStateProvider.Model;
      // Each model object the visitor meets is converted to its identity and looked up in the
      // saved expanded set.
      Func<object, bool> expanded =o => myExpanded.Contains(GetIdentity(o, model));
      var visitor = new ExpandNodesVisitor(nodeStateProvider, expanded);
      visitor.Visit(model);
    }

    /// <summary>
    /// Stores the route to a selected object as (index among siblings, identity) pairs, ordered
    /// from the top level down.
    /// </summary>
    private class SerializableSelection
    {
      private static readonly IList ourEmptyList = new ArrayList();

      // pair of index and identity
      private readonly List<Pair<int, object>> myDataPath = new List<Pair<int, object>>();

      public SerializableSelection(object model, ITreeModelProvider provider)
      {
        var stateRestoreSupport = provider.GetStateRestoreSupport();
        var stateAdvanced = stateRestoreSupport.IfNotNull(a => a.GetAdvanced());

        // Without advanced support, only one pair with index 0 is stored; the fall-back in Select
        // reads just that pair's identity.
        if (stateRestoreSupport == null || stateAdvanced == null)
        {
          myDataPath.Add(Pair.Of(0, GetIdentity(model, provider)));
          return;
        }

        object current = model;
        // Walks upward, recording each object's position among its parent's children, using the
        // root's children when GetParent returns null. IndexOf yields -1 if the object is not
        // found. Example: C under B under top-level A collects C, B, A, which Reverse turns into
        // A, B, C.
        while (current != null)
        {
          object parent = stateAdvanced.GetParent(current);
          IList siblings = provider.GetChildren(parent ?? provider.Root) ?? ourEmptyList;
          int index = siblings.IndexOf(current);
          myDataPath.Add(Pair.Of(index, stateRestoreSupport.GetIdentity(current)));
          current = parent;
        }

        myDataPath.Reverse();
      }

      public static void Select(ITreeNodeStateProvider stateProvider, IEnumerable<SerializableSelection> items)
      {
        var model = stateProvider.Model;
        var treeState = model.GetStateRestoreSupport();
        var stateAdvanced = treeState.IfNotNull(a => a.GetAdvanced());

        // Selection is cleared first in both branches, so items that cannot be restored leave
        // nothing selected.
        stateProvider.SelectionManager.Clear();
        if (treeState == null || stateAdvanced == null)
        {
          var ids = EnumerableExJet.ToHashSet(items.SelectNotNull(x => x.myDataPath.FirstOrDefault().Second));

          // fall-back branch, selected object implementation is incapable to comply to
          // StateRestoreSupport design
          var visitor = new SelectNodesVisitor(stateProvider, o => ids.Contains(GetIdentity(o, model)));
          visitor.Visit(model);
          return;
        }

        foreach (SerializableSelection item in items)
        {
          object node = item.RestoreModelNode(model, stateAdvanced);

          // The model root is not selected even if restoration ends there.
          if (node == null || node == stateProvider.Model.Root)
            continue;

          var path = GeneralUtil.SelfAndParentReversedPath(node, stateAdvanced.GetParent).Reverse();
          INodeState nodeState = stateProvider.ByObjectPath(path);
          if (nodeState != null)
            stateProvider.SelectionManager.SetSelection(nodeState, nodeState, SelectionOperation.Add);
        }
      }

      /// <summary>
      /// Descends from the root. At each level it takes the first child matching any object
      /// FromIdentity returns. When nothing matches, it returns the child at the recorded index,
      /// clamped into range: index 5 with 3 children gives children[2], and -1 gives children[0]. A
      /// level with no children returns the deepest object reached.
      /// </summary>
      private object RestoreModelNode(ITreeModelProvider model, ITreeStateRestoreSupportAdvanced stateRestoreSupportAdvanced)
      {
        object current = model.Root;

        foreach (var pair in myDataPath)
        {
          var children = model.GetChildren(current);
          if (children == null || children.Count == 0)
            return current;

          int indexOf = IndexOfAny(children, stateRestoreSupportAdvanced.FromIdentity(pair.Second));
          if (indexOf < 0)
          {
            int index = pair.First;
            if (index < 0)
              index = 0;
            if (index >= children.Count)
              index = children.Count - 1;
            return children[index];
          }

          current = children[indexOf];
        }

        return current;
      }

      /// <summary>
      /// Returns the list position of the first candidate found in the list, or -1 when none is
      /// present.
      /// </summary>
      private int IndexOfAny(IList list, IEnumerable<object> items)
      {
        foreach (var item in items)
        {
          var idx = list.IndexOf(item);
          if (idx >= 0)
            return idx;
        }

        return -1;
      }
    }
  }
}
