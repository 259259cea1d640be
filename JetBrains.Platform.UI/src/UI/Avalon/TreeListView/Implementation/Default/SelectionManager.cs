/*
 * Keeps the set of selected tree nodes and changes it over ranges of visible rows. SetSelection,
 * Clear and ApplyFilter each run inside a cookie from myCookieHelper, which is built with
 * BeginTransanction and EndTransanction as its callbacks, so listeners get SelectionChangeBegin
 * and SelectionChangeEnd around the change. The filter only narrows what SelectedNodes returns;
 * IsSelected and the stored set ignore it. RemoveNode changes the set without raising either
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.UI.Avalon.TreeListView.Contracts;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Avalon.TreeListView.Implementation.Default
{
  internal class SelectionManager : ISelectionManager
  {
    private readonly CookieHelper myCookieHelper;
    /// <summary>
    /// Applied lazily on each read of SelectedNodes; defaults to accepting every node.
    /// </summary>
    [NotNull] private Func<INodeState, bool> myFilter = JetFunc<INodeState>.True;
    /// <summary>
    /// Set and Clear replace this set instead of clearing it, so an enumeration obtained earlier
    /// from SelectedNodes keeps reading the old set.
    /// </summary>
    private HashSet<INodeState> mySelectedNodes;
    public event SelectionChangedDelegate SelectionChangeBegin = delegate { };
    public event SelectionChangedDelegate SelectionChangeEnd = delegate { };

    public SelectionManager()
    {
      myCookieHelper = new CookieHelper(new Action(BeginTransanction), new Action(EndTransanction));
      mySelectedNodes = new HashSet<INodeState>();
    }

    /// <summary>
    /// Both ends must be visible, meaning every ancestor is expanded, or it throws. The ends are
    /// put in traverse order, then every visible row from start up to and including finish goes to
    /// the chosen operation. For rows 2 and 5 given in either order, rows 2, 3, 4 and 5 are
    /// affected.
    /// </summary>
    public void SetSelection(INodeState start, INodeState finish, SelectionOperation operation)
    {
      using (myCookieHelper.Cookie)
      {
        if (!start.ParentReversedPath(node => node.Parent).All(node => node.IsExpanded)
          || !finish.ParentReversedPath(node => node.Parent).All(node => node.IsExpanded))
        {
          throw new InvalidOperationException("Selection cannot be performed on hidden nodes. ");
        }
        Normalize(ref start, ref finish);
        var startNode = (TreeNode) start;
        // IterateVisible goes on past start's own subtree in row order, so TakeWhile stops at
        // finish, and Concat adds finish itself, which TakeWhile drops.
        IEnumerable<INodeState> toChange = startNode.IterateVisible().TakeWhile(a => a != finish).Concat(finish);
        Action<IEnumerable<INodeState>> apply = GetOperation(operation);
        apply(toChange);
      }
    }

    /// <summary>
    /// Swaps the ends unless start comes before finish by traverse index; for equal ends the swap
    /// changes nothing.
    /// </summary>
    private static void Normalize(ref INodeState start, ref INodeState finish)
    {
      if (start.Provider.TraverseIndex(start) < start.Provider.TraverseIndex(finish))
      {
        return;
      }
      INodeState tmp = start;
      start = finish;
      finish = tmp;
    }

    private Action<IEnumerable<INodeState>> GetOperation(SelectionOperation operation)
    {
      switch (operation)
      {
        case SelectionOperation.Add:
          {
            return mySelectedNodes.UnionWith;
          }
        case SelectionOperation.Remove:
          {
            return mySelectedNodes.ExceptWith;
          }
        case SelectionOperation.Toggle:
          {
            // Add returns false for nodes already selected, and exactly those are removed, so each
            // node in the range flips state; ForEach drives the lazy Where so both steps happen.
            return newNodes =>
              newNodes
                .Where(node => !mySelectedNodes.Add(node))
                .ForEach(existing => mySelectedNodes.Remove(existing));
          }
        case SelectionOperation.Set:
          {
            return newNodes => mySelectedNodes = new HashSet<INodeState>(newNodes);
          }
      }
      throw new ArgumentException();
    }


    public void Clear()
    {
      using (myCookieHelper.Cookie)
      {
        mySelectedNodes = new HashSet<INodeState>();
      }
    }

    public bool IsSelected(INodeState node)
    {
      return mySelectedNodes.Contains(node);
    }

    public IEnumerable<INodeState> SelectedNodes
    {
      get { return mySelectedNodes.Where(myFilter); }
    }

    public CookieHelper Cookie
    {
      get { return myCookieHelper; }
    }

    private void BeginTransanction()
    {
      SelectionChangeBegin(this);
    }

    private void EndTransanction()
    {
      SelectionChangeEnd(this);
    }

    internal void RemoveNode(TreeNode treeNode)
    {
      mySelectedNodes.Remove(treeNode);
    }

    /// <summary>
    /// A null filter restores the accept-all default; running inside the cookie makes listeners see
    /// the change as a selection change.
    /// </summary>
    public void ApplyFilter([CanBeNull] Func<INodeState, bool> filter)
    {
      using (myCookieHelper.Cookie)
      {
        myFilter = filter ?? JetFunc<INodeState>.True;
      }
    }
  }
}
